namespace Obsavio.CredentialProvider
{
    /// <summary>
    /// The tile's fields; the values are the field ids and descriptor indexes the host sees.
    /// </summary>
    public enum FieldId : uint
    {
        TileImage = 0,
        IconLabel = 1,
        Username = 2,
        Password = 3,
        SubmitButton = 4,
        Message = 5
    }
}
