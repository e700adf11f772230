// ViewModelLocator.3 imports this namespace but uses no type of it; the declaration keeps the
// using directive valid.
namespace SoldeNia.Core.Features.DefinedData
{
}
