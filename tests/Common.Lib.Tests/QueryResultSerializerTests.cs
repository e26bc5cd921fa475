/*
 * Pins the text format and round trips of QueryResultSerializer with xUnit. Each test builds a
 * QueryResult, turns it into text through Send, and reads it back through Read or the untyped
 * DeserializeQueryResult. Together the tests check header fields, entity values, links among
 * children, parents and mentors, several entity types, image data, empty and failed results,
 * traces, secondary rows, escaping of separators, decimal parsing and AdaptValue's conversions.
 * xUnit runs the constructor before each test, so every test registers Person and Tag in
 * MetadataHandler's shared tables.
 */
using Common.Lib.Core;
using Common.Lib.Infrastructure;
using Common.Lib.Infrastructure.ActionsResults;
using Common.Lib.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Common.Lib.Tests
{
    public class QueryResultSerializerTests
    {
        public QueryResultSerializerTests()
        {
            MetadataHandler.Register<Person>();
            MetadataHandler.Register<Tag>();
        }

        private static string Send(QueryResult queryResult)
        {
            var serializer = new QueryResultSerializer();
            serializer.AddQueryResult(queryResult);
            return serializer.ToString();
        }

        /// <summary>
        /// T must be a class with a parameterless constructor; a null trace is passed on as it is.
        /// </summary>
        private static QueryResult<T> Read<T>(string text, Log.OperationInfo? trace = null) where T : class, new()
        {
            return new QueryResultSerializer().DeserializeQueryResult<T>(text, trace!);
        }

        private static Person Ann()
        {
            return new Person { Name = "Ann", Height = 1.5, Born = new DateTime(2000, 1, 2) };
        }

        [Fact]
        public void SendsEntitiesWithHeaderAndValues()
        {
            var ann = Ann();
            var bob = new Person { Name = "Bob" };
            var text = Send(new QueryResult<List<Person>> { IsSuccess = true, Message = "ok", AvailablePages = 3, Value = new List<Person> { ann, bob } });

            // Expected layout: header fields I, M and P come before '{'. Then '·', the type's full
            // name and '~' open the entity block. Fields are metadataId¬value joined by '|', '}'
            // separates entities, and '·}' closes the text. Metadata 0 is the entity's code in
            // order, 0 for Ann and 1 for Bob, and Bob's unset Height and Born appear as 0.
            Assert.Equal("I¬True|M¬ok|P¬3{·Common.Lib.Tests.Person~0¬0|1¬" + ann.Id + "|2¬Ann|3¬1.5|4¬" + ann.Born.Ticks + "|5¬" + Guid.Empty
                + "}0¬1|1¬" + bob.Id + "|2¬Bob|3¬0|4¬0|5¬" + Guid.Empty + "·}", text);
        }

        [Fact]
        public void ReadsEntitiesBackTyped()
        {
            var ann = Ann();
            var text = Send(new QueryResult<List<Person>> { IsSuccess = true, Value = new List<Person> { ann, new Person { Name = "Bob" } } });

            // The typed read keeps order, Id, Height and Born ticks exactly.
            var list = Read<List<Person>>(text).Value!;
            Assert.Equal(new[] { "Ann", "Bob" }, list.Select(x => x.Name));
            Assert.Equal(ann.Id, list[0].Id);
            Assert.Equal(1.5, list[0].Height);
            Assert.Equal(ann.Born, list[0].Born);
            // Read<Person> yields the first entity, and Read<Entity> and Read<List<Entity>> still
            // build Person objects, since the registered model fits the base type.
            Assert.Equal("Ann", Read<Person>(text).Value!.Name);
            Assert.Equal("Ann", ((Person)Read<Entity>(text).Value!).Name);
            Assert.Equal(new[] { "Ann", "Bob" }, Read<List<Entity>>(text).Value!.Cast<Person>().Select(x => x.Name));
        }

        [Fact]
        public void SendsChildrenOnceAndLinksThemBack()
        {
            var ann = Ann();
            var bob = new Person { Name = "Bob", ParentId = ann.Id };
            var cid = new Person { Name = "Cid", ParentId = ann.Id };
            ann.Children.AddRange(new[] { bob, cid });
            ann.Mentor = cid;
            // Cid is a top-level value, one of Ann's children and Ann's mentor, yet the read list
            // holds it only once.
            var result = new QueryResult<List<Person>> { IsSuccess = true, Value = new List<Person> { ann, cid } };
            result.IncludeChildrenTypes.Add(ann.TypeName);

            var text = Send(result);
            var list = Read<List<Person>>(text).Value!;

            // Bob, sent only as Ann's child, still appears in the read list.
            Assert.Equal(new[] { "Ann", "Bob", "Cid" }, list.Select(x => x.Name));
            Assert.Equal(new[] { list[1], list[2] }, list[0].Children);
            // The same instance, not an equal copy, is linked as mentor, child and parent.
            Assert.Same(list[2], list[0].Mentor);
            Assert.Same(list[0], list[1].Parent);
            Assert.Empty(list[1].Children);
            // The untyped read, keyed by type name, links children the same way.
            var untyped = new QueryResultSerializer().DeserializeQueryResult(text).MultiResultEntities[ann.TypeName].Cast<Person>().ToList();
            Assert.Equal(new[] { untyped[1], untyped[2] }, untyped[0].Children);
        }

        [Fact]
        public void ReadsSeveralEntityTypes()
        {
            var result = new QueryResult { IsSuccess = true, AvailablePages = 2 };
            result.MultiResultEntities.Add(typeof(Person).FullName!, new List<Person> { Ann() });
            result.MultiResultEntities.Add(typeof(Tag).FullName!, new List<Tag> { new Tag { Label = "red" } });
            var text = Send(result);

            // The untyped read fills MultiResultEntities per type name and keeps AvailablePages
            // from the header.
            var untyped = new QueryResultSerializer().DeserializeQueryResult(text);
            Assert.Equal("Ann", ((Person)untyped.MultiResultEntities[typeof(Person).FullName!][0]!).Name);
            Assert.Equal("red", ((Tag)untyped.MultiResultEntities[typeof(Tag).FullName!][0]!).Label);
            Assert.Equal(2, untyped.AvailablePages);

            // The typed read takes Value from the Person list while the Tag list stays in
            // MultiResultEntities.
            var typed = Read<List<Person>>(text);
            Assert.Equal("Ann", typed.Value!.Single().Name);
            Assert.Equal("red", ((Tag)typed.MultiResultEntities[typeof(Tag).FullName!][0]!).Label);
            Assert.Equal(2, typed.AvailablePages);
        }

        [Fact]
        public void ReadsReferencedImageData()
        {
            // ObjectValue is set on the base QueryResult, and the '|' inside ImageId survives.
            var one = Send(new QueryResult { IsSuccess = true, ObjectValue = new ReferencedImageData { ImageId = "img|1" } });
            Assert.Equal("img|1", Read<ReferencedImageData>(one).Value!.ImageId);

            var list = new List<ReferencedImageData> { new ReferencedImageData { ImageId = "a" }, new ReferencedImageData { ImageId = "b" } };
            var many = Send(new QueryResult { IsSuccess = true, ObjectValue = list });
            Assert.Equal(new[] { "a", "b" }, Read<List<ReferencedImageData>>(many).Value!.Select(x => x.ImageId));
            // An empty image list reads back with a null Value, whereas the empty Person list
            // below reads back as an empty list.
            Assert.Null(Read<List<ReferencedImageData>>(Send(new QueryResult { IsSuccess = true, ObjectValue = new List<ReferencedImageData>() })).Value);
        }

        [Fact]
        public void ReadsResultsWithNoEntitiesAndTheHeader()
        {
            // The message holds '{', '|' and '¬', and all of them must survive.
            var failure = Send(new QueryResult { IsSuccess = false, Message = "not found: {id}|¬" });
            var untypedFailure = new QueryResultSerializer().DeserializeQueryResult(failure);
            Assert.False(untypedFailure.IsSuccess);
            Assert.Equal("not found: {id}|¬", untypedFailure.Message);
            var typedFailure = Read<List<Person>>(failure);
            Assert.False(typedFailure.IsSuccess);
            Assert.Equal("not found: {id}|¬", typedFailure.Message);

            Assert.Empty(Read<List<Person>>(Send(new QueryResult<List<Person>> { IsSuccess = true, Value = new List<Person>() })).Value!);

            // A canned success text; its typed read gives an empty list rather than null.
            var success = QueryResultSerializer.DefaultQueryResultSuccess;
            Assert.True(new QueryResultSerializer().DeserializeQueryResult(success).IsSuccess);
            var typedSuccess = Read<List<Person>>(success);
            Assert.True(typedSuccess.IsSuccess);
            Assert.Empty(typedSuccess.Value!);

            var sentTrace = new Log.OperationInfo();
            sentTrace.AddStep("load {all}|", false, null, false);
            var text = Send(new QueryResult<Person> { IsSuccess = true, Trace = sentTrace, Value = Ann() });
            // The step with braces and '|' comes back unchanged through the untyped read.
            Assert.Equal(new[] { "load {all}|" }, new QueryResultSerializer().DeserializeQueryResult(text).Trace!.Steps);
            var trace = new Log.OperationInfo();
            // Read also accepts the Base64 form from EncodeTo64. A trace passed in is filled and
            // returned as Trace, and the test pins it at two steps.
            var typed = Read<Person>(QueryResultSerializer.EncodeTo64(text), trace);
            Assert.Equal("Ann", typed.Value!.Name);
            Assert.Same(trace, typed.Trace);
            Assert.Equal(2, trace.Steps.Count);
        }

        [Fact]
        public void ReadsSecondaryRows()
        {
            var id = Guid.NewGuid();
            // Built by hand: '1]…' and '2]…' are secondary rows keyed by number, separated by '}'
            // and placed before the Tag block. Tag's property 3 lists their keys as "1,2".
            var text = "I¬True|M¬|P¬0{1]5¬first|6¬x}2]5¬second·Common.Lib.Tests.Tag~0¬0|1¬" + id + "|2¬rows|3¬1,2·}";

            var tag = Read<Tag>(text).Value!;

            Assert.Equal(id, tag.Id);
            // GetRows returns each row's raw field text, while GetRowData parses a row so that its
            // field 5 can be read.
            Assert.Equal(new[] { "5¬first|6¬x", "5¬second" }, tag.Rows);
            Assert.Equal(new[] { "first", "second" }, tag.RowValues);
        }

        [Fact]
        public void SeparatorsAndJsWildcardsSurviveTheRoundTrip()
        {
            // Every Wildcards key character plus the structural '{', '|' and '}'.
            var separators = string.Concat(QueryResultSerializer.Wildcards.Keys) + "{|}";
            // Each character maps to its WildcardsJs form, so WildcardsJs needs an entry for each
            // one; a name already in that form must read back as the raw characters.
            var fromJs = new Person { Name = string.Concat(separators.Select(x => QueryResultSerializer.WildcardsJs[x.ToString()])) };
            var text = Send(new QueryResult<List<Person>> { IsSuccess = true, Value = new List<Person> { new Person { Name = separators }, fromJs } });

            Assert.Equal(new[] { separators, separators }, Read<List<Person>>(text).Value!.Select(x => x.Name));
        }

        [Fact]
        public void ParsesDoublesWithEitherDecimalSign()
        {
            var serializer = new QueryResultSerializer();
            Assert.Equal(2.5, serializer.ParseDouble("2.5"));
            // A comma is accepted as the decimal sign as well as a dot.
            Assert.Equal(2.5, serializer.ParseDouble("2,5"));
        }

        [Fact]
        public void AdaptsEachValueType()
        {
            var ids = new List<Guid> { Guid.NewGuid(), Guid.NewGuid() };
            var date = new DateTime(2024, 3, 4, 5, 6, 7);

            // null gives an empty string, enums give their number (Monday as 1), DateTime gives
            // Ticks, ReferencedImage gives its Id, lists are joined by commas and byte arrays
            // become Base64.
            Assert.Equal(string.Empty, QueryResultSerializer.AdaptValue(null!));
            Assert.Equal("1", QueryResultSerializer.AdaptValue(DayOfWeek.Monday));
            Assert.Equal("True", QueryResultSerializer.AdaptValue(true));
            Assert.Equal(date.Ticks.ToString(), QueryResultSerializer.AdaptValue(date));
            Assert.Equal(ids[0].ToString(), QueryResultSerializer.AdaptValue(ids[0]));
            Assert.Equal("pic", QueryResultSerializer.AdaptValue(new ReferencedImage { Id = "pic" }));
            Assert.Equal(ids[0] + "," + ids[1], QueryResultSerializer.AdaptValue(ids));
            Assert.Equal("3,4", QueryResultSerializer.AdaptValue(new List<int> { 3, 4 }));
            Assert.Equal("AQID", QueryResultSerializer.AdaptValue(new byte[] { 1, 2, 3 }));
            // A long is not among the handled types; it throws exactly System.Exception, which
            // Assert.Throws requires.
            Assert.Throws<Exception>(() => QueryResultSerializer.AdaptValue(5L));
        }
    }
}
