using System;

namespace NorbedexLibrary.ModelDtos
{
    public class NewsDto
    {
        public DateTime PublishDate { get; set; }
        // Absolute URL of the news image
        public string? ImageUrl { get; set; }
    }
}
