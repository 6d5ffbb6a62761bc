using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>CompleteMultipartUpload content sent to the content store</summary>
    public class CompleteMultipartUpload
    {
        /// <summary>Uploaded parts</summary>
        public List<UploadMultiPartUploadResult> Parts { get; set; }

        /// <summary>Content store XML of the parts</summary>
        public string GetXmlString()
        {
            // Parts keep their list order, and each Index becomes its PartNumber. A null Parts
            // makes Select throw ArgumentNullException.
            var parts = Parts.Select(part => new XElement("Part", new XElement("PartNumber", part.Index), new XElement("ETag", part.ETag)));
            // DisableFormatting writes the XML on one line with no indentation.
            return new XElement("CompleteMultipartUpload", parts).ToString(SaveOptions.DisableFormatting);
        }
    }
}
