// The capture source views and InputDetectionService import this namespace but use no type of
// it; the declaration keeps the using directives valid.
namespace SoldeNia.Core.Logging
{
}
