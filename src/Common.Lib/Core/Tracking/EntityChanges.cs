/*
 * Declares EntityChanges, a type with no members, which IQueryResultSerializer.AddEntityChanges
 * accepts.
 */
namespace Common.Lib.Core.Tracking
{
    public class EntityChanges
    {
    }
}
