/*
 * Checks RoleSheet.GetDataSet using metadata built in memory. The checks cover which table each
 * entity and privilege row lands in, the depth label in each cell, and which entities and
 * privileges get no row at all. The helpers below build SDK metadata objects through reflection,
 * and build privilege records as plain entities.
 */
using System;
using System.Data;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using RoleSheetExporter;
using Xunit;

public class RoleSheetTests
{
    // The SDK keeps these metadata setters (and that constructor) internal, as they are filled by the server.
    static T With<T>(T target, string property, object value)
    {
        // SetValue reaches the non-public setter of the public property.
        typeof(T).GetProperty(property).SetValue(target, value);
        return target;
    }

    static SecurityPrivilegeMetadata Privilege(Guid id, PrivilegeType type)
    {
        // Passing true allows the non-public parameterless constructor.
        var privilege = (SecurityPrivilegeMetadata)Activator.CreateInstance(typeof(SecurityPrivilegeMetadata), true);
        return With(With(privilege, "PrivilegeId", id), "PrivilegeType", type);
    }

    static EntityMetadata Entity(string logicalName, string label, bool custom, params SecurityPrivilegeMetadata[] privileges)
    {
        // A null label leaves DisplayName null, so GetDataSet falls back to the logical name.
        var entity = new EntityMetadata { LogicalName = logicalName, DisplayName = label == null ? null : new Label(new LocalizedLabel(label, 1033), new LocalizedLabel[0]) };
        return With(With(entity, "IsCustomEntity", (bool?)custom), "Privileges", privileges);
    }

    static Entity Record(Guid id, string name)
    {
        return new Entity("privilege", id) { ["name"] = name };
    }

    static object[] Row(DataSet dataSet, string table)
    {
        return dataSet.Tables[table].Rows.Cast<DataRow>().Single().ItemArray;
    }

    [Fact]
    public void RoleSheetPutsEveryRowInItsSectionWithTheRolesDepth()
    {
        // Each id stands for one case traced in the asserts below.
        Guid createCampaign = Guid.NewGuid(), readCampaign = Guid.NewGuid(), writeCampaign = Guid.NewGuid(), deleteAccount = Guid.NewGuid(),
            listedWithoutType = Guid.NewGuid(), shareCustom = Guid.NewGuid(), publishArticle = Guid.NewGuid(), unmapped = Guid.NewGuid();
        // The four entities cover four routes. campaign maps to me_table. account has no section,
        // so it goes to cre_table. list is marked custom, so it goes to cee_table even though
        // SectionOf places it in me_table. lead has no privileges, so it gets no row.
        var entities = new[]
        {
            Entity("campaign", "Campaign", false, Privilege(createCampaign, PrivilegeType.Create), Privilege(readCampaign, PrivilegeType.Read), Privilege(writeCampaign, PrivilegeType.Write)),
            Entity("account", null, false, Privilege(deleteAccount, PrivilegeType.Delete), Privilege(listedWithoutType, PrivilegeType.None)),
            Entity("list", "Marketing List", true, Privilege(shareCustom, PrivilegeType.Share)),
            Entity("lead", "Lead", false)
        };
        // prvCreateCampaign and prvDeleteAccount are listed by entities under a type, so they get
        // no misc row. prvListed is listed only with type None, so it does get one.
        // prvPublishArticle maps to sem_table, and prvUnmapped falls back to crm_table.
        var records = new[]
        {
            Record(createCampaign, "prvCreateCampaign"), Record(deleteAccount, "prvDeleteAccount"), Record(listedWithoutType, "prvListed"),
            Record(publishArticle, "prvPublishArticle"), Record(unmapped, "prvUnmapped")
        };
        // writeCampaign and unmapped have no role privilege, so their cells stay empty.
        var rolePrivileges = new[]
        {
            new RolePrivilege(PrivilegeDepth.Global, createCampaign, Guid.Empty), new RolePrivilege(PrivilegeDepth.Basic, readCampaign, Guid.Empty),
            new RolePrivilege(PrivilegeDepth.Deep, deleteAccount, Guid.Empty), new RolePrivilege(PrivilegeDepth.Local, shareCustom, Guid.Empty),
            new RolePrivilege(PrivilegeDepth.Global, publishArticle, Guid.Empty), new RolePrivilege(PrivilegeDepth.Basic, listedWithoutType, Guid.Empty)
        };

        DataSet dataSet = RoleSheet.GetDataSet("Salesperson", rolePrivileges, entities, records);

        Assert.Equal("Salesperson", dataSet.DataSetName);
        // The names are compared sorted, so the order in which the tables were added is not
        // checked.
        Assert.Equal(new[] { "bme", "bmm", "ce", "cee", "cm", "cre", "crm", "me", "mm", "sae", "sam", "see", "sem", "sme", "smm" },
            dataSet.Tables.Cast<DataTable>().Select(t => t.TableName.Replace("_table", string.Empty)).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(new[] { "Entity", "Create", "Read", "Write", "Delete", "Append", "Append To", "Assign", "Share" },
            dataSet.Tables["cee_table"].Columns.Cast<DataColumn>().Select(c => c.ColumnName));

        // Campaign's Create is Global, which gives Organization, and its Read is Basic, which
        // gives User. Write has no role privilege and the other types are not listed, so those
        // cells are empty.
        Assert.Equal(new object[] { "Campaign", "Organization", "User", "", "", "", "", "", "" }, Row(dataSet, "me_table"));
        Assert.Equal(new object[] { "account", "", "", "", "Parent: Child Business Units", "", "", "", "" }, Row(dataSet, "cre_table"));
        Assert.Equal(new object[] { "Marketing List", "", "", "", "", "", "", "", "Business Unit" }, Row(dataSet, "cee_table"));
        Assert.Equal(new object[] { "prvPublishArticle", "Organization" }, Row(dataSet, "sem_table"));
        Assert.Equal(new[] { "prvListed|User", "prvUnmapped|" },
            dataSet.Tables["crm_table"].Rows.Cast<DataRow>().Select(r => r["Privilege"] + "|" + r["Level"]));
        // No row for the entity without privileges, none for privileges that entities list by type.
        Assert.Equal(6, dataSet.Tables.Cast<DataTable>().Sum(t => t.Rows.Count));
    }
}
