/*
 * Storable form of an event definition, tied to its category by CategoryId, with field names held
 * as JSON text that starts as an empty array.
 */
namespace SoldeNia.WPF.Features.Eventing.Models
{
    public sealed class InspectionEventEntity
    {
        public InspectionEventCategoryEntity? Category { get; set; }
        public long CategoryId { get; set; }
        public string FieldsJson { get; set; } = "[]";
        public long Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Severity { get; set; }
        public bool TakeStill { get; set; }
    }
}
