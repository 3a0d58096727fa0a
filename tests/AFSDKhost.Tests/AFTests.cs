/*
 * Checks the AF calls of the PIServer gRPC service against the PLANT database on afsrv01 in the
 * data file. Each test instance first resolves that database's system and database IDs by name,
 * and the Attribute helper passes them, with element and attribute IDs as GuidValue strings, to
 * GetAttribute. An attribute is found by ID, or by name when the ID is an empty string. A lookup
 * that finds nothing is expected to give either a successful empty answer or the fixed
 * NullAttributeResponse.
 */
using System;
using System.Linq;
using AFSDKnetcore;
using Google.Protobuf.WellKnownTypes;
using Xunit;

namespace AFSDKhost.Tests
{
    /// <summary>
    /// Joining the shared collection reuses the one HostFixture and keeps these tests from running
    /// in parallel with the other classes that change the same process-wide state.
    /// </summary>
    [Collection(HostCollection.Name)]
    public class AFTests
    {
        /// <summary>
        /// Element IDs from the data file; Line1's children are expected to be Pump1 and Pump2, in
        /// that order.
        /// </summary>
        const string Line1 = "744f2501-e51f-4c44-bea4-5b9b0ab8bfd4";
        const string Pump1 = "f30b2f74-f9e5-4d84-8f2b-259e749afa52";
        const string Pump2 = "1474e70d-f4e3-4482-bd57-9a4f9fcfb5e1";

        readonly HostFixture m_host;
        readonly DatabaseResponse m_database;

        public AFTests(HostFixture host)
        {
            m_host = host;
            // xUnit builds a new instance for each test, so this lookup runs again before every
            // test.
            m_database = m_host.PIServer.GetDatabase(new DatabaseRequest { ServerName = "afsrv01", DatabaseName = "PLANT" });
        }

        static GuidValue Guid(string value) => new GuidValue { Value = value };

        AttributeResponse Attribute(string elementID, string attributeID, string attributeName = "") =>
            m_host.PIServer.GetAttribute(new AttributeRequest
            {
                SystemID = m_database.SystemID,
                DatabaseID = m_database.DatabaseID,
                ElementID = Guid(elementID),
                AttributeID = Guid(attributeID),
                AttributeName = attributeName
            });

        [Fact]
        public void GetDatabaseByNames()
        {
            // The server name differs only in case, and the database name is one the data lacks;
            // only the failure is asserted.
            var unknown = m_host.PIServer.GetDatabase(new DatabaseRequest { ServerName = "AFSRV01", DatabaseName = "NoSuchDatabase" });

            Assert.True(m_database.Result.Success, m_database.Result.ErrorMessage);
            Assert.Equal("e6db7d78-2e92-494e-b9f5-b2cd54b6c261", m_database.SystemID.Value);
            Assert.Equal("845f93d3-1da0-4b79-9be3-fe9f2a635dc7", m_database.DatabaseID.Value);
            Assert.False(unknown.Result.Success);
        }

        [Fact]
        public void GetElementGivesItsNameAndChildren()
        {
            ElementResponse Element(string id) => m_host.PIServer.GetElement(new ElementRequest
            {
                SystemID = m_database.SystemID, DatabaseID = m_database.DatabaseID, ElementID = Guid(id)
            });

            var line = Element(Line1);
            // Guid.Empty names no element, yet the call is expected to succeed with an empty name
            // and no error.
            var unknown = Element(System.Guid.Empty.ToString());

            Assert.Equal("Line1", line.Name);
            Assert.Equal(new[] { Pump1, Pump2 }, line.Values.Select(v => v.Value));
            Assert.True(unknown.Result.Success);
            Assert.Equal(string.Empty, unknown.Name);
        }

        [Fact]
        public void GetAttributeByNameAndByID()
        {
            // An empty attribute ID makes the lookup go by name, and "rated power" finds "Rated
            // Power" because AFAttributes compares names ignoring case.
            var ratedPower = Attribute(Pump1, "", "rated power");
            var manufacturer = Attribute(Pump1, "233dcb7c-fc04-4c0e-8b7c-f1d5d825840b");
            var flow = Attribute(Pump1, "", "Flow");
            var unknown = Attribute(Pump1, "", "NoSuchAttribute");

            Assert.True(ratedPower.Result.Success, ratedPower.Result.ErrorMessage);
            // PointID 0 marks a static attribute with no PI point; Flow, which is fed by a point,
            // reports that point's ID, 1.
            Assert.Equal(("Rated Power", "System.Double", true, 0), (ratedPower.Name, ratedPower.Type, ratedPower.IsConfigurationItem, ratedPower.PointID));
            Assert.Equal(75.5, ratedPower.Value.Unpack<DoubleValue>().Value);
            Assert.Equal("Acme Pumps", manufacturer.Value.Unpack<StringValue>().Value);
            Assert.Equal(1, flow.PointID);
            // Flow takes the newest recorded value of its point at or before now, so 50.0 and the
            // 04:00 stamp hold only while the data has no later value before the current time.
            Assert.Equal(50.0, flow.Value.Unpack<DoubleValue>().Value);
            Assert.Equal(new DateTime(2026, 1, 1, 4, 0, 0).Ticks, flow.Timestamp);
            // The whole message is compared, so every field must equal the fixed empty response.
            Assert.Equal(PIServerImpl.NullAttributeResponse, unknown);
        }

        [Fact]
        public void AttributeOfAnUnreachablePointKeepsItsMetadataWithNaN()
        {
            // This attribute's point is on the server marked Unreachable, so GetValue throws; the
            // host is expected to still return the attribute's metadata and to put NaN in the
            // value.
            var remote = Attribute(Pump1, "720c2443-75c5-4170-9c5f-0e0793e0fe62");

            Assert.True(remote.Result.Success, remote.Result.ErrorMessage);
            Assert.Equal(("Remote Flow", true, true, "Process;Remote", 1), (remote.Name, remote.IsHidden, remote.IsDataReferenceDefinedByTemplate, remote.CategoriesString, remote.PointID));
            Assert.Equal(new DateTime(2026, 1, 3).Ticks, remote.ServerTime);
            Assert.True(double.IsNaN(remote.Value.Unpack<DoubleValue>().Value));
        }

        [Fact]
        public void ElementSearchByName()
        {
            ElementSearchResponse Search(string query) => m_host.PIServer.ElementSearch(new ElementSearchRequest
            {
                SystemID = m_database.SystemID, DatabaseID = m_database.DatabaseID, Name = "test", Query = query
            });

            // The quotes are stripped and the pattern ignores case; in the next query the "name:"
            // prefix also ignores case.
            var pumps = Search("Name:'pump*'");
            var endingInOne = Search("name:*1");
            var unsupported = Search("Template:Pump");

            Assert.Equal(new[] { "Pump1", "Pump2" }, pumps.Values.Select(v => v.Name));
            Assert.Equal(Pump1, pumps.Values[0].ID.Value);
            // The walk is depth first, so each element comes before its children, and the order of
            // names follows the tree rather than the alphabet.
            Assert.Equal(new[] { "Area1", "Line1", "Pump1", "Tank1" }, endingInOne.Values.Select(v => v.Name));
            // Any term other than Name:pattern makes the AFElementSearch constructor throw
            // NotSupportedException, which the host reports by type name in Result.
            Assert.Equal(typeof(NotSupportedException).FullName, unsupported.Result.TypeName);
        }
    }
}
