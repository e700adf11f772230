/*
 * Carries the outcome of taking a still: whether it was taken and, optionally, the file name,
 * which defaults to empty.
 */
using System;

namespace SymeBex.FenreRia
{
    public class StillEventArgs : EventArgs
    { 
        public StillEventArgs(bool wasTaken, string fileName = "")
        {
            WasTaken = wasTaken;
            FileName = fileName;
        }

        public string FileName { get; set; }
        public bool WasTaken { get; set; }
    }
}
