/*
 * Holds one bindable text value tagged with a fixed index, and turns execution of its insert
 * command into an Insert event so that an owner can act on this particular item.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;

namespace SoldeNia.Core.Desktop.Models
{
    public class CSVData : ObservableObject
    {
        private string data;
        private RelayCommand insertCmd;

        public CSVData(int index)
        {
            Index = index;
        }

        public string Data
        {
            get { return data; }
            set { Set(ref data, value); }
        }

        public int Index { get; }

        public RelayCommand InsertCmd
        {
            get
            {
                // The command is built on first read and then reused; with no Insert subscriber,
                // executing it does nothing.
                return insertCmd ?? (insertCmd = new RelayCommand(() =>
                {
                    Insert?.Invoke(this, EventArgs.Empty);
                }));
            }
        }

        public event EventHandler Insert;
    }
}
