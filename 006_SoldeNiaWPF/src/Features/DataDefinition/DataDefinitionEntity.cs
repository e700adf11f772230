namespace SoldeNia.WPF.Features.DataDefinition
{
    /// <summary>
    /// Stored form of a data definition; its group-to-field pairs are rows of their own.
    /// </summary>
    public sealed class DataDefinitionEntity
    {
        public List<DataDefinitionItemEntity> Definitions { get; set; } = [];

        public string Expression { get; set; } = string.Empty;

        public long Id { get; set; }
    }
}
