using System.Collections;
using System.Collections.Generic;

namespace Common.Lib.Infrastructure.ActionsResults
{
    public class QueryResult
    {
        public bool IsSuccess { get; set; }
        public string? Message { get; set; }
        public int AvailablePages { get; set; }
        public int ResultNum { get; set; }
        public Log.OperationInfo? Trace { get; set; }
        /*an entity, a list of entities or ReferencedImageData*/
        public object? ObjectValue { get; set; }
        /*type name -> entities of that type*/
        public Dictionary<string, IList> MultiResultEntities { get; set; } = new Dictionary<string, IList>();
        /*types whose entities are sent with their children*/
        public HashSet<string> IncludeChildrenTypes { get; set; } = new HashSet<string>();

        public bool TypeIncludeChildren(string typeName)
        {
            // The default HashSet comparer makes this lookup exact and case-sensitive on the full
            // type name.
            return IncludeChildrenTypes.Contains(typeName);
        }
    }

    public class QueryResult<T> : QueryResult
    {
        public T? Value
        {
            get
            {
                // A plain cast, so it throws InvalidCastException when ObjectValue holds something
                // other than T.
                return (T?)ObjectValue;
            }
            set
            {
                ObjectValue = value;
            }
        }
    }
}
