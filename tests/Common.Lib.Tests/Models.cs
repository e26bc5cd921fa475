/*
 * Defines the two models that the serializer tests use. Person writes Id through the base, then
 * its name, height, birth ticks and ParentId. Only when asked for children does it also write each
 * child and its mentor as full entities, followed by links to them. On reading, it parses the same
 * numbers and registers callbacks that set Parent, Children and Mentor. Tag writes only its label,
 * yet reads an optional property 3 as a list of secondary row ids.
 */
using Common.Lib.Core;
using Common.Lib.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Lib.Tests
{
    public class Person : Entity
    {
        public string Name { get; set; } = string.Empty;
        public double Height { get; set; }
        public DateTime Born { get; set; }
        public Guid ParentId { get; set; }
        public Person? Parent { get; set; }
        public List<Person> Children { get; set; } = new List<Person>();
        public Person? Mentor { get; set; }

        public override void Serialize(IQueryResultSerializer serializer, bool includeChildren)
        {
            base.Serialize(serializer, includeChildren);
            serializer.AddEntityProperty(TypeName, Id, 2, Name);
            serializer.AddEntityProperty(TypeName, Id, 3, Height);
            serializer.AddEntityProperty(TypeName, Id, 4, Born);
            // Always written, Guid.Empty for a root too, so data[5] is present on every read.
            serializer.AddEntityProperty(TypeName, Id, 5, ParentId);
            if (includeChildren)
            {
                foreach (var child in Children)
                    serializer.AddEntity(child, true);
                // Written even when Children is empty, so property 6 exists for every Person sent
                // with children.
                serializer.AddChildrenEntityProperty(TypeName, Id, 6, TypeName, Children.Select(x => x.Id).ToList());
                if (Mentor != null)
                {
                    serializer.AddEntity(Mentor, true);
                    // Uses the single-id overload; Deserialize parses property 7 with int.Parse,
                    // as an entity code rather than a Guid.
                    serializer.AddChildrenEntityProperty(TypeName, Id, 7, TypeName, Mentor.Id);
                }
            }
        }

        public override void Deserialize(IQueryResultSerializer serializer, Dictionary<int, string> data)
        {
            base.Deserialize(serializer, data);
            Name = data[2];
            Height = serializer.ParseDouble(data[3]);
            Born = new DateTime(long.Parse(data[4]));
            ParentId = new Guid(data[5]);
            // Registered for every Person, roots included; in the children test, Bob's Parent ends
            // up as the same object as Ann.
            serializer.RegisterTryAddOneChildren<Person>(ParentId, x => Parent = x);
            if (data.ContainsKey(6))
                serializer.RegisterAddChildren<Person>(data[6], x => Children = x);
            if (data.ContainsKey(7))
                serializer.RegisterAddOneChildren<Person>(int.Parse(data[7]), x => Mentor = x);
        }
    }

    /*a second model; its property 3, when there, names secondary rows*/
    public class Tag : Entity
    {
        public string Label { get; set; } = string.Empty;
        public string[] Rows { get; set; } = new string[0];
        public List<string> RowValues { get; set; } = new List<string>();

        public override void Serialize(IQueryResultSerializer serializer, bool includeChildren)
        {
            base.Serialize(serializer, includeChildren);
            // Property 3 is never written here, so only text built elsewhere, as in
            // ReadsSecondaryRows, gives a Tag rows.
            serializer.AddEntityProperty(TypeName, Id, 2, Label);
        }

        public override void Deserialize(IQueryResultSerializer serializer, Dictionary<int, string> data)
        {
            base.Deserialize(serializer, data);
            Label = data[2];
            if (data.ContainsKey(3))
            {
                Rows = serializer.GetRows(data[3]);
                // Each key in property 3, such as "1,2", is looked up as a row and its field 5 is
                // taken, so every listed row must carry metadataId 5 or the dictionary indexer
                // throws.
                RowValues = data[3].Split(',').Select(x => serializer.GetRowData(x)[5]).ToList();
            }
        }
    }
}
