/*
 * Holds the active and default slide indices for a slide view and exposes commands that move
 * between slides. Most commands change ActiveSlideIndex directly. The first and last commands
 * instead run the MaterialDesign Transitioner routed commands and leave the index untouched. Each
 * command is created on first read and then reused.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using MaterialDesignThemes.Wpf.Transitions;

namespace SoldeNia.Core.Desktop.Services
{
    public class TransitionerService : ObservableObject
    {
        private int activeSlideIndex;
        private int defaultSlideIndex;
        private RelayCommand<int> gotoSlideCmd;

        private RelayCommand moveDefaultCmd;

        private RelayCommand moveFirstCmd;

        private RelayCommand moveLastCmd;

        private RelayCommand moveNextCmd;

        private RelayCommand moveSkipCmd;
        private RelayCommand movePreviousCmd;
        public int ActiveSlideIndex
        {
            get { return activeSlideIndex; }
            set
            {
                // SlideIndexChanged fires only when the value actually changes, and it passes the
                // new index.
                if (Set(ref activeSlideIndex, value))
                {
                    SlideIndexChanged?.Invoke(this, value);
                }
            }
        }

        public int DefaultSlideIndex
        {
            get { return defaultSlideIndex; }
            set
            {
                // This raises the same SlideIndexChanged event as ActiveSlideIndex, so a handler
                // cannot tell from the event alone which index changed.
                if (Set(ref defaultSlideIndex, value))
                {
                    SlideIndexChanged?.Invoke(this, value);
                }
            }
        }

        public RelayCommand<int> GotoSlideCmd
        {
            get
            {
                return gotoSlideCmd
                       ?? (gotoSlideCmd = new RelayCommand<int>(i => { ActiveSlideIndex = i; }));
            }
        }

        public RelayCommand MoveFirstCmd
        {
            get
            {
                return moveFirstCmd
                       ?? (moveFirstCmd =
                            new RelayCommand(() => { Transitioner.MoveFirstCommand.Execute(null, null); }));
            }
        }

        public RelayCommand MoveDefaultCmd
        {
            get
            {
                // Goes through the setter, so nothing is raised if the active index already equals
                // the default.
                return moveDefaultCmd
                       ?? (moveDefaultCmd = new RelayCommand(() => { ActiveSlideIndex = DefaultSlideIndex; }));
            }
        }

        public RelayCommand MoveLastCmd
        {
            get
            {
                return moveLastCmd
                       ?? (moveLastCmd = new RelayCommand(() => { Transitioner.MoveLastCommand.Execute(null, null); }));
            }
        }

        public RelayCommand MoveNextCmd
        {
            // No bounds are applied: with three slides and the active index at 2, this command
            // sets it to 3.
            get { return moveNextCmd ?? (moveNextCmd = new RelayCommand(() => { ActiveSlideIndex++; })); }
        }

        public RelayCommand MoveSkipCmd
        {
            get { return moveSkipCmd ?? (moveSkipCmd = new RelayCommand(() => { ActiveSlideIndex += 2; })); }
        }

        public RelayCommand MovePreviousCmd
        {
            // Moving back from index 0 gives -1, since nothing clamps the value.
            get { return movePreviousCmd ?? (movePreviousCmd = new RelayCommand(() => { ActiveSlideIndex--; })); }
        }

        public event EventHandler<int> SlideIndexChanged;
    }
}
