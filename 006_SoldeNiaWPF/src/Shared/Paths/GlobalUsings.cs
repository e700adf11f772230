// The path parsing types are named by files that import different namespaces (Unsorted in most,
// only Dialogs and Dispatch in MultiRayfinStillVM), so no single using reaches all of them.
global using SoldeNia.WPF.Shared.Paths;
