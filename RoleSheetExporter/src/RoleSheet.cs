using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RoleSheetExporter
{
    /// <summary>
    /// Builds the DataSet of one role that ExcelHelper writes as one sheet: the fifteen tables
    /// that its worker reads by name, laid out as the role editor's tabs.
    /// </summary>
    public class RoleSheet
    {
        private static readonly string[] EntityTables = { "cre_table", "me_table", "sae_table", "see_table", "bme_table", "sme_table", "ce_table", "cee_table" };
        private static readonly string[] MiscTables = { "crm_table", "mm_table", "sam_table", "sem_table", "bmm_table", "smm_table", "cm_table" };

        // The entity columns after Entity, in sheet order, with the privilege type each one shows.
        private static readonly string[] TypeColumns = { "Create", "Read", "Write", "Delete", "Append", "Append To", "Assign", "Share" };
        private static readonly PrivilegeType[] Types = { PrivilegeType.Create, PrivilegeType.Read, PrivilegeType.Write, PrivilegeType.Delete, PrivilegeType.Append, PrivilegeType.AppendTo, PrivilegeType.Assign, PrivilegeType.Share };

        private static readonly Dictionary<PrivilegeDepth, string> DepthLabels = new Dictionary<PrivilegeDepth, string>
        {
            { PrivilegeDepth.Basic, "User" },
            { PrivilegeDepth.Local, "Business Unit" },
            { PrivilegeDepth.Deep, "Parent: Child Business Units" },
            { PrivilegeDepth.Global, "Organization" }
        };

        /// <summary>
        /// The table of each entity logical name and miscellaneous privilege name that the role
        /// editor shows on a tab other than Core Records. Custom entities always go to cee_table.
        /// </summary>
        private static readonly Dictionary<string, string> SectionOf = new Dictionary<string, string[]>
        {
            { "me_table", new[] { "campaign", "list" } },
            { "mm_table", new[] { "prvAllowQuickCampaign", "prvConfigureInternetMarketing", "prvUseInternetMarketing" } },
            { "sae_table", new[] { "competitor", "discounttype", "invoice", "pricelevel", "product", "quote", "salesliterature", "salesorder" } },
            { "sam_table", new[] { "prvOverrideInvoicePricing", "prvOverrideOrderPricing", "prvOverrideQuotePricing", "prvOverrideQuoteOrderInvoiceDelete" } },
            { "see_table", new[] { "contract", "contracttemplate", "incident", "kbarticle", "kbarticletemplate" } },
            { "sem_table", new[] { "prvPublishArticle" } },
            { "bme_table", new[] { "businessunit", "fieldsecurityprofile", "role", "systemuser", "team", "territory", "transactioncurrency", "usersettings" } },
            { "bmm_table", new[] { "prvActOnBehalfOfAnotherUser", "prvApproveRejectEmailAddress", "prvAssignManager", "prvAssignPosition", "prvAssignTerritory", "prvDisableBusinessUnit", "prvDisableUser", "prvLanguageSettings", "prvReadLicense", "prvReparentBusinessUnit", "prvReparentTeam", "prvReparentUser", "prvSendAsUser" } },
            { "sme_table", new[] { "calendar", "equipment", "service", "site" } },
            { "smm_table", new[] { "prvBrowseAvailability", "prvSearchAvailability", "prvCreateOwnCalendar", "prvReadOwnCalendar", "prvWriteOwnCalendar", "prvDeleteOwnCalendar" } },
            { "ce_table", new[] { "importjob", "pluginassembly", "plugintype", "publisher", "savedquery", "savedqueryvisualization", "sdkmessage", "sdkmessageprocessingstep", "sdkmessageprocessingstepimage", "serviceendpoint", "solution", "systemform", "webresource", "workflow" } },
            { "cm_table", new[] { "prvActivateBusinessProcessFlow", "prvActivateBusinessRule", "prvActivateSynchronousWorkflow", "prvExportCustomizations", "prvImportCustomizations", "prvPublishCustomizations" } }
        }.SelectMany(section => section.Value, (section, name) => new { name, table = section.Key }).ToDictionary(s => s.name, s => s.table);

        /// <summary>
        /// Returns the role's DataSet, named after the role. An entity that lists privileges gets a
        /// row of the role's depth for each privilege type; a privilege record that no entity lists
        /// under one of those types gets a miscellaneous row. A privilege the role lacks is left
        /// empty, which ExcelHelper writes as NONE.
        /// </summary>
        public static DataSet GetDataSet(string roleName, RolePrivilege[] rolePrivileges, EntityMetadata[] entities, IEnumerable<Entity> privileges)
        {
            DataSet dataSet = new DataSet(roleName);
            foreach (string table in EntityTables)
                dataSet.Tables.Add(table).Columns.AddRange(new[] { "Entity" }.Concat(TypeColumns).Select(c => new DataColumn(c)).ToArray());
            foreach (string table in MiscTables)
                dataSet.Tables.Add(table).Columns.AddRange(new[] { new DataColumn("Privilege"), new DataColumn("Level") });

            Dictionary<Guid, PrivilegeDepth> depths = new Dictionary<Guid, PrivilegeDepth>();
            foreach (RolePrivilege rolePrivilege in rolePrivileges)
                depths[rolePrivilege.PrivilegeId] = rolePrivilege.Depth;

            Func<Guid, string> level = id =>
                depths.TryGetValue(id, out PrivilegeDepth depth) && DepthLabels.TryGetValue(depth, out string label) ? label : string.Empty;

            HashSet<Guid> entityPrivilegeIds = new HashSet<Guid>(entities.Where(e => e.Privileges != null)
                .SelectMany(e => e.Privileges).Where(p => p.PrivilegeType != PrivilegeType.None).Select(p => p.PrivilegeId));

            foreach (EntityMetadata entity in entities.Where(e => e.Privileges != null && e.Privileges.Length > 0))
            {
                string table;
                if (entity.IsCustomEntity == true)
                    table = "cee_table";
                else if (!SectionOf.TryGetValue(entity.LogicalName, out table))
                    table = "cre_table";

                object[] row = new object[1 + Types.Length];
                row[0] = entity.DisplayName?.UserLocalizedLabel?.Label ?? entity.LogicalName;
                for (int i = 0; i < Types.Length; i++)
                {
                    SecurityPrivilegeMetadata privilege = entity.Privileges.FirstOrDefault(p => p.PrivilegeType == Types[i]);
                    row[i + 1] = privilege == null ? string.Empty : level(privilege.PrivilegeId);
                }
                dataSet.Tables[table].Rows.Add(row);
            }

            foreach (Entity privilege in privileges.Where(p => !entityPrivilegeIds.Contains(p.Id)))
            {
                string name = privilege.GetAttributeValue<string>("name");
                if (!SectionOf.TryGetValue(name, out string table))
                    table = "crm_table";
                dataSet.Tables[table].Rows.Add(name, level(privilege.Id));
            }

            return dataSet;
        }
    }
}
