namespace NorbedexLibrary.ModelDtos
{
    // What the news API answers
    public class ResponseDto
    {
        public bool IsSuccess { get; set; }
        public object? Result { get; set; }
    }
}
