/*
 * Storable form of a category: a numeric Id, name, icon name and event entities, with every
 * property settable.
 */
namespace SoldeNia.WPF.Features.Eventing.Models
{
    public sealed class InspectionEventCategoryEntity
    {
        public long Id { get; set; }
        public string Icon { get; set; } = string.Empty;
        public List<InspectionEventEntity> InspectionEvents { get; set; } = [];
        public string Name { get; set; } = string.Empty;
    }
}
