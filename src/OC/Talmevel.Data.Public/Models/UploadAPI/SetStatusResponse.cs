namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>SetStatus response</summary>
    public class SetStatusResponse : UploadAPIResponse
    {
    }
}
