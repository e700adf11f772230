/*
 * Groups inspection event definitions under a category name and an icon name, with properties set
 * only at initialization.
 */
namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class InspectionEventCategory
    {
        public string Icon { get; init; } = string.Empty;
        public List<InspectionEvent> InspectionEvents { get; init; } = [];
        public string Name { get; init; } = string.Empty;
    }
}
