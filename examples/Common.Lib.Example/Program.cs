/*
 * Shows one round trip through QueryResultSerializer with a small Person model. Person writes its
 * name, height and birth ticks under metadataIds 2 to 4 after the base Id. When children are
 * included, it also writes each child as a full entity and then their Ids under 5. Reading parses
 * the same ids and hands the children list to a callback. Main registers the model, serializes a
 * parent with one child, prints the text, reads it back and prints each person, then repeats the
 * trip for a failed result that carries only a message.
 */
using Common.Lib.Core;
using Common.Lib.Infrastructure;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Lib.Example
{
    public class Person : Entity
    {
        public string Name { get; set; } = string.Empty;
        public double Height { get; set; }
        public DateTime Born { get; set; }
        public List<Person> Children { get; set; } = new List<Person>();

        public override void Serialize(IQueryResultSerializer serializer, bool includeChildren)
        {
            base.Serialize(serializer, includeChildren);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
            serializer.AddEntityProperty(TypeName, Id, 3, Height);
            serializer.AddEntityProperty(TypeName, Id, 4, Born);
            if (includeChildren)
            {
                // Children go in as whole entities before property 5, which holds only their Ids.
                foreach (var child in Children)
                    serializer.AddEntity(child, true);
                serializer.AddChildrenEntityProperty(TypeName, Id, 5, TypeName, Children.Select(x => x.Id).ToList());
            }
        }

        public override void Deserialize(IQueryResultSerializer serializer, Dictionary<int, string> data)
        {
            base.Deserialize(serializer, data);
            Name = data[2];
            Height = serializer.ParseDouble(data[3]);
            // The text holds Ticks, so the value is rebuilt from a long, with
            // DateTimeKind.Unspecified.
            Born = new DateTime(long.Parse(data[4]));
            if (data.ContainsKey(5))
                serializer.RegisterAddChildren<Person>(data[5], x => Children = x);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            MetadataHandler.Register<Person>();

            // The name holds '|', the field separator, to show that it survives escaping.
            var ann = new Person { Name = "Ann | Smith", Height = 1.68, Born = new DateTime(1980, 5, 2) };
            ann.Children.Add(new Person { Name = "Bob", Height = 1.2, Born = new DateTime(2015, 1, 9) });
            var result = new QueryResult<List<Person>> { IsSuccess = true, Value = new List<Person> { ann } };
            // The key is the type's full name, the same text as Entity.TypeName.
            result.IncludeChildrenTypes.Add(typeof(Person).FullName!);

            var serializer = new QueryResultSerializer();
            serializer.AddQueryResult(result);
            var text = serializer.ToString();
            Console.WriteLine(text);

            var read = new QueryResultSerializer().DeserializeQueryResult<List<Person>>(text);
            foreach (var person in read.Value!)
                Console.WriteLine("{0}, {1} m, born {2:yyyy-MM-dd}, children: {3}", person.Name, person.Height, person.Born, string.Join(", ", person.Children.Select(x => x.Name)));

            var failure = new QueryResultSerializer();
            failure.AddQueryResult(new QueryResult { IsSuccess = false, Message = "Person not found" });
            var failureRead = new QueryResultSerializer().DeserializeQueryResult(failure.ToString());
            Console.WriteLine("success: {0}, message: {1}", failureRead.IsSuccess, failureRead.Message);
        }
    }
}
