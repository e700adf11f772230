/*
 * Creates one overlay view model per id, each with its own settings file under Settings and its
 * settings service registered in the container as "Overlay" plus the id.
 */
using System.Collections.Generic;
using System.Globalization;
using MLCHARGENLib;
using SoldeNia.Core.Desktop.IOC;
using SoldeNia.WPF.Infrastructure.Communication;
using SymeBex.Overlay.ViewModels;

namespace DravaFen.Factories
{
    public static class OverlayVMFactory
    {
        public static SoldeNiaOverlayVM Create(int id, SimpleIoc ioc, IEnumerable<string> dataDefinitions)
        {
            string key = id.ToString(CultureInfo.InvariantCulture);
            // The key uses the invariant culture, and a second call for an id already created
            // throws.
            if (ioc.ContainsCreated<SoldeNiaOverlayVM>(key))
                throw new Exception($"SoldeNiaOverlayVM already exists with key: {key}");

            var oSettings = new SubCXDoc($"Settings\\Overlay{id}.xml", false);
            ioc.Register<ISettingsService>(() => oSettings, "Overlay" + id);

            return ioc.CreateInstance<SoldeNiaOverlayVM>(key, id, new CoMLCharGenClass(), ioc.GetInstance<ISettingsService>("Overlay" + id), "Overlay" + id, ioc.GetInstance<DataIOCollectionVM>("datainput"), dataDefinitions);
        }
    }
}
