/*
 * Wraps an image id that ToString turns into escaped text and FromString turns back, using the
 * serializer's wildcard escaping.
 */
using Common.Lib.Serialization;

namespace Common.Lib.Infrastructure
{
    public class ReferencedImageData
    {
        public string ImageId { get; set; } = string.Empty;

        public override string ToString()
        {
            return QueryResultSerializer.AddWildcards(ImageId);
        }

        public static ReferencedImageData FromString(string value)
        {
            return new ReferencedImageData { ImageId = QueryResultSerializer.ReplaceWildcards(value) };
        }
    }
}
