namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// One group-to-field pair of a stored data definition.
    /// </summary>
    public sealed class DataDefinitionItemEntity
    {
        public DataDefinitionEntity? DataDefinition { get; set; }

        public long DataDefinitionEntityId { get; set; }

        public long Id { get; set; }

        public string Key { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
