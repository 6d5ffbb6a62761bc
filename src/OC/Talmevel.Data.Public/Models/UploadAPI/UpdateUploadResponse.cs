namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>UpdateUpload response</summary>
    public class UpdateUploadResponse : UploadAPIResponse
    {
    }
}
