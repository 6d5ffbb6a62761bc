namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Result of writing a whole file to the content store</summary>
    public class WriteToContentStoreResponse
    {
    }
}
