/*
 * Checks that semantic model and query XML parse into the expected objects and write back stably.
 * Read parses text through SemanticModelDefinition and then sets NoDataSourceView, while Write
 * saves a model through a new SemanticModelDefinition and decodes the bytes as UTF-8. Round trips
 * compare one write with the write of its reread, not with the input text. Queries go through
 * SemanticQuerySerializationManager with an XmlReader and XmlWriter instead. One test checks that
 * a malformed value is reported with its line.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using QuaveRen.DataModel.SemanticModeling;
using QuaveRen.DataModel.SemanticModeling.Definition;
using QuaveRen.DataModel.SemanticModeling.Serialization;
using Xunit;

namespace QuaveRen.Tests.DataModel
{
    /// <summary>
    /// Models and queries are read by LancerXmlReader through the surrogates, and written back by
    /// LancerXmlWriter to the same text.
    /// </summary>
    public class SemanticModelSerializationTests
    {
        /// <summary>
        /// One entity covers an attribute, a role with a relation binding and hidden field, a
        /// parameter whose valid values are expressions, a typed custom property, a valueless one,
        /// and a perspective pointing at the entity. IDs carry a G prefix in the text yet read back
        /// as plain Guids, and the escaped ampersand reads back as "North &amp; South".
        /// </summary>
        private const string Model = @"<SemanticModel ID='G11111111-1111-1111-1111-111111111111' xmlns='http://www.vendor.example/schemas/2008/9/semanticmodeling' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' xmlns:xsd='http://www.w3.org/2001/XMLSchema'>
  <Description>Orders</Description>
  <Culture>en-US</Culture>
  <Entities>
    <Entity ID='G22222222-2222-2222-2222-222222222222'>
      <Name>Customer</Name>
      <InstanceSelection>List</InstanceSelection>
      <Fields>
        <Attribute ID='G33333333-3333-3333-3333-333333333333'>
          <Name>Name</Name>
          <DataType>String</DataType>
          <Width>20</Width>
          <Column Name='name' />
        </Attribute>
        <Role ID='G44444444-4444-4444-4444-444444444444'>
          <Name>Orders</Name>
          <RelatedRoleID>G55555555-5555-5555-5555-555555555555</RelatedRoleID>
          <Cardinality>OptionalMany</Cardinality>
          <Linguistics><SingularName>Order</SingularName><PluralName>Orders</PluralName></Linguistics>
          <Recursion><Recursive>true</Recursive></Recursion>
          <HiddenFields><FieldFolderItemID>G33333333-3333-3333-3333-333333333333</FieldFolderItemID></HiddenFields>
          <Relation Name='fk_orders' RelationEnd='Target' />
        </Role>
      </Fields>
      <EntityParameters>
        <EntityParameter Name='Region' ID='G66666666-6666-6666-6666-666666666666'>
          <Type>String</Type>
          <ValidValues>
            <ParameterValues>
              <ParameterValue>
                <Label><Expression><Path><RoleID>G44444444-4444-4444-4444-444444444444</RoleID></Path><Literal><DataType>String</DataType><Value>North &amp; South</Value></Literal></Expression></Label>
                <Value><Expression><Literal><DataType>Integer</DataType><Value>7</Value></Literal></Expression></Value>
              </ParameterValue>
            </ParameterValues>
          </ValidValues>
        </EntityParameter>
      </EntityParameters>
      <CustomProperties>
        <CustomProperty Name='Color'><Value xsi:type='xsd:double'>0.1</Value></CustomProperty>
        <CustomProperty Name='Empty' />
      </CustomProperties>
    </Entity>
  </Entities>
  <Perspectives>
    <Perspective ID='G77777777-7777-7777-7777-777777777777'>
      <Name>Sales</Name>
      <ModelItems><ModelItemID>G22222222-2222-2222-2222-222222222222</ModelItemID></ModelItems>
    </Perspective>
  </Perspectives>
</SemanticModel>";

        /// <summary>
        /// The default value 2020 and the current value 2021 differ, so the test can tell which one
        /// each property holds.
        /// </summary>
        private const string Query = @"<SemanticQuery xmlns='http://www.vendor.example/schemas/2008/9/semanticmodeling'>
  <Parameters>
    <Parameter>
      <Name>Year</Name>
      <DataType>Integer</DataType>
      <Nullable>true</Nullable>
      <DefaultValue><Expression><Literal><DataType>Integer</DataType><Value>2020</Value></Literal></Expression></DefaultValue>
      <Value>2021</Value>
    </Parameter>
  </Parameters>
</SemanticQuery>";

        /// <summary>
        /// A data source view whose provider type does not exist: its section is left out of the
        /// XML.
        /// </summary>
        private sealed class NoDataSourceView : DataSourceView
        {
            /// <summary>
            /// The provider type name set here does not resolve to any type.
            /// </summary>
            public NoDataSourceView()
            {
                Provider = "QuaveRen.Tests.NoSuchDataSourceViewProvider";
            }
        }

        /// <summary>
        /// Saves into memory and decodes the bytes as UTF-8, so outputs can be compared as strings.
        /// </summary>
        private static string Write(SemanticModel model)
        {
            var stream = new MemoryStream();
            new SemanticModelDefinition(model).Save(stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Parses the text, then replaces the data source view, so every model written by these
        /// tests carries the unresolvable provider.
        /// </summary>
        private static SemanticModel Read(string xml)
        {
            var model = new SemanticModelDefinition(new MemoryStream(Encoding.UTF8.GetBytes(xml))).Model;
            model.DataSourceView = new NoDataSourceView();
            return model;
        }

        [Fact]
        public void ModelRoundTrips()
        {
            var model = Read(Model);

            var entity = model.Entities.Single();
            Assert.Equal(InstanceSelectionType.List, entity.InstanceSelection);
            var role = entity.Fields.OfType<Role>().Single();
            Assert.Equal("Orders", role.Name);
            Assert.Equal(Cardinality.OptionalMany, role.Cardinality);
            Assert.True(role.Recursion.Recursive);
            Assert.Equal("Orders", role.Linguistics.PluralName);
            // The role's binding must be a RelationBinding holding the Target end from the XML
            // attribute.
            Assert.Equal(RelationEnd.Target, ((RelationBinding)role.Binding).RelationEnd);
            Assert.Equal(new Guid("33333333-3333-3333-3333-333333333333"), role.HiddenFields.Single().FieldId);
            var value = entity.Parameters.Single().ValidValues.Values.Single();
            Assert.Equal("North & South", ((LiteralNode)value.Label.Node).Value);
            Assert.Equal(role.Id, value.Label.Path.Single().RoleId);
            // Assert.Equal compares as objects here, so the Integer literal must read back as a
            // boxed int 7, not a long.
            Assert.Equal(7, ((LiteralNode)value.Value.Node).Value);
            // The xsi:type of xsd:double yields a double, while the property with no Value element
            // reads as null.
            Assert.Equal(0.1, entity.CustomProperties[0].Value);
            Assert.Null(entity.CustomProperties[1].Value);
            Assert.Equal(entity.Id, model.Perspectives.Single().Items.Single().ItemId);

            var written = Write(model);
            // The first write is the baseline, and rereading it and writing again must give
            // exactly the same text.
            Assert.Equal(written, Write(Read(written)));
        }

        [Fact]
        public void ModelWithoutDataSourceViewIsSaved()
        {
            // Read directly, the model has no data source view, and it must save to the same text
            // as the model given NoDataSourceView.
            var model = new SemanticModelDefinition(new MemoryStream(Encoding.UTF8.GetBytes(Model))).Model;
            Assert.Null(model.DataSourceView);
            Assert.Equal(Write(Read(Model)), Write(model));
        }

        [Fact]
        public void CustomPropertyKeepsItsNamespace()
        {
            // Swaps the valueless property for a prefixed name with its own namespace declaration;
            // after writing and rereading, the name splits into the local name Tag and the
            // namespace urn:x.
            var model = Read(Model.Replace("<CustomProperty Name='Empty' />", "<CustomProperty Name='x:Tag' xmlns:x='urn:x' />"));
            var property = Read(Write(model)).Entities.Single().CustomProperties[1];
            Assert.Equal("Tag", property.Name);
            Assert.Equal("urn:x", property.XmlNamespace.Uri);
        }

        [Fact]
        public void QueryRoundTrips()
        {
            var manager = new SemanticQuerySerializationManager();
            // The same manager instance both reads and writes the query.
            var query = manager.Read(XmlReader.Create(new StringReader(Query)));

            var parameter = query.Parameters.Single();
            Assert.Equal(DataType.Integer, parameter.DataType);
            Assert.True(parameter.Nullable);
            Assert.Equal(2021, parameter.Value);
            Assert.Equal(2020, ((LiteralNode)parameter.DefaultValueExpression.Node).Value);

            Func<SemanticQuery, string> write = q =>
            {
                var text = new StringWriter();
                // The writer is disposed before the StringWriter is read, so all of its output is
                // flushed.
                using (var writer = XmlWriter.Create(text))
                {
                    manager.Write(q, writer);
                }
                return text.ToString();
            };
            var written = write(query);
            Assert.Equal(written, write(manager.Read(XmlReader.Create(new StringReader(written)))));
        }

        [Fact]
        public void MalformedModelIsRefusedWithItsPosition()
        {
            var error = Assert.Throws<SerializationException>(() => Read(Model.Replace("<Width>20</Width>", "<Width>twenty</Width>")));
            Assert.Equal(12, error.LineNumber);
        }
    }
}
