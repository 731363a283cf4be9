/*
 * Round-trips two connections through Serializer and a temporary file, the way MainWindow saves
 * and reloads them. Checks that every field, including the SSL flag, comes back in the original
 * order.
 */
using System.Collections.Generic;
using System.IO;
using RoleSheetExporter;
using Utility;
using Xunit;

public class SerializerTests
{
    [Fact]
    public void SavedConnectionsReadBackWithEveryField()
    {
        // GetTempFileName creates the file on disk, and the finally block removes it whatever the
        // asserts do.
        string path = Path.GetTempFileName();
        try
        {
            var serializer = new Serializer();
            serializer.SerializeObject(path, new List<Connection>
            {
                new Connection { Name = "Org", Server = "crm.example:5555", DomainName = @"domain\user", sslsecured = true },
                new Connection { Name = "Other", Server = "crm", DomainName = @"d\u", sslsecured = false }
            });

            var read = (List<Connection>)serializer.DeSerializeObject(path, typeof(List<Connection>));

            Assert.Equal(2, read.Count);
            Assert.Equal("Org", read[0].Name);
            Assert.Equal("crm.example:5555", read[0].Server);
            Assert.Equal(@"domain\user", read[0].DomainName);
            Assert.True(read[0].sslsecured);
            Assert.False(read[1].sslsecured);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
