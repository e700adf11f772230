using GalaSoft.MvvmLight;
using SoldeNia.WPF.Infrastructure.Communication;
using SoldeNia.WPF.Shared.Medialooks;
using SymeBex.FenreRia.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SymeBex.FenreRia.Helpers
{
    public static class Helpers
    {
        /// <summary>
        /// Null is allowed and ignored, and so is an object that is not a COM object.
        /// </summary>
        public static void ReleaseComObj(object comObj)
        {
            MedialooksFrameConverter.ReleaseComObj(comObj);
        }

        /// <summary>
        /// Returns the saved entry if the list still contains it, otherwise the first item, and
        /// default(T) for an empty list.
        /// </summary>
        public static T ValidateList<T>(string entry, IList<T> collection, ISettingsService settings)
        {
            T selected = default;
            // if inputs exist
            if(collection.Count > 0)
            { 
                if (settings.TryLoad(entry, out T input))
                {
                    if (collection.Contains(selected = input))
                        return selected;
                    return collection[0];
                }
                return collection[0];
            }
            return selected;
        }

        public static int ValidateListIndex(string entry, ICollection<string> collection, ISettingsService settings)
        {
            int selected = 0;
            settings.TryLoad(entry, out int input);
            // A saved index that lies within the list is returned; one beyond the end of the
            // list gives 0. A missing entry gives 0, and an empty list gives -1.
            if (collection.Count > 0 & (selected = input) >= 0 & selected < collection.Count)
            {
                return selected;
            }
            if(collection.Count > 0)
                return 0;
            return -1;
        }
    }
}
