/*
 * Extends MPreviewClass with the last started source and a nullable started flag that raises
 * IsStartedChanged on each change; the hiding ObjectStart and ObjectClose update both, and
 * StartAsync and StopAsync run those two on the thread pool.
 */
using MPLATFORMLib;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Threading.Tasks;

namespace SymeBex.FenreRia.Models
{
    public class SoldeNiaPreview : MPreviewClass
    {
        private bool? isStarted;
        private object? source;

        public SoldeNiaPreview() : this(0)
        {
        }

        public SoldeNiaPreview(int channel)
        {
            Channel = channel;
        }

        public event EventHandler<bool?>? IsStartedChanged;

        public int Channel { get; }
        /// <summary>
        /// Null until the first start or close made through this type.
        /// </summary>
        public bool? IsStarted
        {
            get
            {
                return isStarted;
            }
            set
            {
                if (isStarted == value) return;
                isStarted = value;
                IsStartedChanged?.Invoke(this, isStarted);
            }
        }

        public object? GetSource()
        {
            return source;
        }

        /// <summary>
        /// Hides the base method, so only calls made through the SoldeNiaPreview type update source
        /// and IsStarted.
        /// </summary>
        public new void ObjectClose()
        {
            source = null;
            IsStarted = false;
            base.ObjectClose();
        }

        public new void ObjectStart(object? pSource)
        {
            // The base call comes first, so if it throws, source and IsStarted keep their old
            // values; ObjectClose instead clears its state before calling the base.
            base.ObjectStart(pSource);
            source = pSource;
            IsStarted = true;
        }

        public Task StartAsync(object? o) => Task.Run(() =>
        {
            ObjectStart(o);
        });
        public Task StopAsync() => Task.Run(ObjectClose);
    }
}
