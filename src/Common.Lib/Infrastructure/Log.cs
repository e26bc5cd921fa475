/*
 * Records an operation's trace as a list of step texts and converts it to and from one string.
 * AddStep builds each text. ToString escapes every step with the serializer's wildcards and joins
 * them with its node separator, while FromString splits on that separator and unescapes each
 * piece, so separator characters inside a step survive the trip.
 */
using Common.Lib.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Lib.Infrastructure
{
    public static class Log
    {
        /*an operation's trace: its steps, one text each*/
        public class OperationInfo
        {
            public List<string> Steps { get; set; } = new List<string>();

            public void AddStep(string description, bool isError, object? data, bool addTime)
            {
                // Local time to milliseconds comes first when addTime is set, then the ERROR
                // marker, then the description, and data's ToString after a space.
                var step = (addTime ? DateTime.Now.ToString("HH:mm:ss.fff") + " " : string.Empty) + (isError ? "ERROR " : string.Empty) + description;
                if (data != null)
                    step += " " + data;
                Steps.Add(step);
            }

            public override string ToString()
            {
                return string.Join(QueryResultSerializer.NodeSeparator, Steps.Select(QueryResultSerializer.AddWildcards));
            }

            public static OperationInfo FromString(string value)
            {
                var info = new OperationInfo();
                // RemoveEmptyEntries means an empty input string yields an OperationInfo with no
                // steps.
                foreach (var step in value.Split(QueryResultSerializer.NodeSeparator, StringSplitOptions.RemoveEmptyEntries))
                    info.Steps.Add(QueryResultSerializer.ReplaceWildcards(step));
                return info;
            }
        }
    }
}
