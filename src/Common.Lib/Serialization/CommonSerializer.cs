using Common.Lib.Infrastructure.ActionsResults;

namespace Common.Lib.Serialization
{
    public static class CommonSerializer
    {
        /*a result with no entities: header I and M, empty body*/
        public static string SerializeAction(QueryResult queryResult)
        {
            // A null Message becomes an empty field through AdaptValue. The whole text is encoded,
            // and the reader also accepts the encoded form.
            return QueryResultSerializer.EncodeTo64("I¬" + queryResult.IsSuccess.ToString() + "|M¬" + QueryResultSerializer.AdaptValue(queryResult.Message) + QueryResultSerializer.QueryResultSeparator + "··}");
        }
    }
}
