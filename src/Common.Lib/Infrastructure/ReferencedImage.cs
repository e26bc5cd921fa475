/*
 * Holds only a string Id, which AdaptValue writes out as the value.
 */
namespace Common.Lib.Infrastructure
{
    public class ReferencedImage
    {
        public string Id { get; set; } = string.Empty;
    }
}
