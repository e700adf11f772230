/*
 * Keeps tag-bearing text overlays in step with key/value notifications. The constructor subscribes
 * to overlay collection changes, to each given notifier and to project changes. The current
 * project's details act as one more notifier and are swapped when the project changes. When a
 * notification arrives, each overlay whose TextOverlay contains one of its keys has its tags
 * replaced by values and is sent to its owning view model as a Text update. Property changes on
 * overlays added to the collections after construction trigger the same rewrite for that overlay.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using SoldeNia.WPF.Infrastructure.Notifications;
using SoldeNia.WPF.Infrastructure.Overlays;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.VideoSources;
using SymeBex.Overlay.ViewModels;
using SymeBex.Overlay.ViewModels.Overlays;

namespace SymeBex.Overlay
{
    public class OverlayNotificationService
    {
        private readonly IEnumerable<SoldeNiaOverlayVM> overlayVMs;
        /// <summary>
        /// Copy of the injected notifiers plus the current project's details; UpdateOverlay applies
        /// each of their LastNotification dictionaries.
        /// </summary>
        private readonly List<IOverlayNotifier> notifiers = new List<IOverlayNotifier>();
        private IProject currentProject;

        public OverlayNotificationService(IEnumerable<SoldeNiaOverlayVM> overlayVMs, IEnumerable<IOverlayNotifier> notifiers, IProjectContext projectContext)
        {
            this.overlayVMs = overlayVMs;
            this.notifiers.AddRange(notifiers);
            foreach (var overlay in overlayVMs)
            {
                overlay.Overlays.CollectionChanged += Overlays_CollectionChanged;
            }
            foreach (var notifier in notifiers)
            {
                notifier.Notify += Notifier_Notify;
            }
            projectContext.ProjectChanged += ProjectContext_ProjectChanged;
        }

        private void Notifier_Notify(object sender, Dictionary<string, string> e)
        {
            UpdateOverlayTags(e);
        }

        private void Overlay_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not IProjectTagOverlay update)
            {
                return;
            }
            // Finds the view model whose collection holds this overlay; an overlay not in any
            // collection is ignored.
            var overlayVM = overlayVMs.FirstOrDefault(vm => vm.Overlays.Contains(sender));
            if (overlayVM == null)
            {
                return;
            }
            UpdateOverlay(update, overlayVM);
        }

        private void Overlays_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (object newItem in e.NewItems)
                {
                    // The cast requires each tag overlay to implement INotifyPropertyChanged; one
                    // that doesn't throws InvalidCastException.
                    if (newItem is IProjectTagOverlay overlay)
                    {
                        ((INotifyPropertyChanged)overlay).PropertyChanged += Overlay_PropertyChanged;
                    }
                }
            }
            // Removed overlays are unsubscribed so they stop triggering rewrites.
            if (e.OldItems != null)
            {
                foreach (object oldItem in e.OldItems)
                {
                    if (oldItem is IProjectTagOverlay overlay)
                    {
                        ((INotifyPropertyChanged)overlay).PropertyChanged -= Overlay_PropertyChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Detaches the previous project's details, then attaches the new one's. A null project
        /// only detaches.
        /// </summary>
        private void ProjectContext_ProjectChanged(object sender, IProject e)
        {
            if (currentProject != null)
            {
                currentProject.ProjectDetails.Notify -= ProjectDetails_Notify;
                notifiers.Remove(currentProject.ProjectDetails);
            }
            currentProject = e;
            if (currentProject != null)
            {
                currentProject.ProjectDetails.Notify += ProjectDetails_Notify;
                notifiers.Add(currentProject.ProjectDetails);
                // Applies the new project's last notification at once; UpdateOverlayTags reads its
                // Keys, so it must be non-null here.
                UpdateOverlayTags(currentProject.ProjectDetails.LastNotification);
            }
        }

        private void ProjectDetails_Notify(object sender, Dictionary<string, string> e)
        {
            UpdateOverlayTags(e);
        }

        

        /// <summary>
        /// Starts from the raw text and, for each notifier with a non-empty last notification,
        /// replaces every key found in the raw text with its value. newContent carries over between
        /// notifiers, so one Text update is sent per such notifier, the last holding all
        /// replacements. For example, "Depth {d}" with {"{d}":"12"} becomes "Depth 12".
        /// </summary>
        private void UpdateOverlay(IProjectTagOverlay sender, SoldeNiaOverlayVM overlayVM)
        {
            var newContent = sender.TextOverlay;
            foreach (var update in notifiers.Where(n=>n.LastNotification?.Count > 0))
            {
                foreach (var tags in update.LastNotification.Keys.Where(k=>sender.TextOverlay.Contains(k)).ToList())
                {
                    newContent = newContent.Replace(tags, update.LastNotification[tags]);
                }
                overlayVM.Update(sender.ID, new OverlayEventArgs(sender as BaseOverlayVM, Enums.OverlayPropertyTypes.Text, newContent));
            }
        }

        /// <summary>
        /// An overlay containing two keys of the same notification is rewritten twice, and each
        /// rewrite applies every notifier's last values, not only those in e.
        /// </summary>
        private void UpdateOverlayTags(Dictionary<string, string> e)
        {
            foreach (var overlayVM in overlayVMs)
            {
                foreach (var key in e.Keys)
                {
                    foreach (var overlaysToUpdate in overlayVM.Overlays.OfType<IProjectTagOverlay>().Where(t=>t.TextOverlay.Contains(key)))
                    {
                        UpdateOverlay(overlaysToUpdate, overlayVM);
                    }
                }
            }
        }
    }
}
