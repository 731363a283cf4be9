/*
 * Drives a WPF window that connects to a CRM discovery service, picks an organization, lists its
 * security roles and exports the selected roles to a workbook. Every server call goes through one
 * AsyncService whose callbacks run later. Between SetBackgroundWork(true) and the last callback
 * the buttons are disabled, and ApplicationState records which stage has been reached so
 * UpdateButtons enables only the next valid step. The order is: connect, choose an organization,
 * retrieve roles (which also loads entity metadata and privilege records once per organization),
 * then export. Each chosen organization is saved as a Connection in an XML file and offered again
 * at startup.
 */
using AsyncServices;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Utility;

namespace RoleSheetExporter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml: connect, list the roles, export the chosen roles.
    /// </summary>
    public partial class MainWindow : Window
    {
        // The saved connections are kept beside the exports, in the user's profile folder.
        private static readonly string ConnectionsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "RoleSheetExporter.connections.xml");

        /// <summary>
        /// These are the stage flags read by UpdateButtons. Each change to them below is followed
        /// by UpdateButtons or SetBackgroundWork, so the buttons stay in step.
        /// </summary>
        private readonly ApplicationState state = new ApplicationState();
        private readonly Serializer serializer = new Serializer();
        /// <summary>
        /// The constructor replaces this with the deserialized list when the file exists.
        /// connectionsBox binds to whichever list ends up here, so later edits must go through this
        /// same instance.
        /// </summary>
        private readonly List<Connection> connections = new List<Connection>();
        /// <summary>
        /// Null until Connect builds it. Every later step is reachable only after that.
        /// </summary>
        private AsyncService service;
        // Fetched once per organization, beside the roles.
        private EntityMetadata[] entities;
        /// <summary>
        /// Null means "not yet fetched for the current organization". retrieveRolesButton_Click
        /// tests it to skip the metadata and privilege requests.
        /// </summary>
        private IEnumerable<Entity> privileges;

        public MainWindow()
        {
            InitializeComponent();
            // With no file, the empty list from the field initializer stays in place.
            if (File.Exists(ConnectionsPath))
                connections = (List<Connection>)serializer.DeSerializeObject(ConnectionsPath, typeof(List<Connection>));
            connectionsBox.ItemsSource = connections;
            UpdateButtons();
        }

        private void UpdateButtons()
        {
            // Connect needs only that no work is running. Retrieving roles also needs a chosen
            // organization, and export needs loaded roles plus at least one selected role.
            connectButton.IsEnabled = !state.InBackgroundWork;
            retrieveRolesButton.IsEnabled = !state.InBackgroundWork && state.IsConnected;
            exportButton.IsEnabled = !state.InBackgroundWork && state.AreRolesRetrieved && rolesBox.SelectedItems.Count > 0;
        }

        private void SetBackgroundWork(bool inBackgroundWork)
        {
            state.InBackgroundWork = inBackgroundWork;
            UpdateButtons();
        }

        private void ShowException(Exception exception)
        {
            MessageBox.Show(this, exception.Message);
            // Every failure path ends background work, so the user can retry.
            SetBackgroundWork(false);
        }

        private void connectionsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Connection connection = (Connection)connectionsBox.SelectedItem;
            if (connection == null)
                return;
            serverBox.Text = connection.Server;
            domainNameBox.Text = connection.DomainName;
            // Only fills the fields. A saved connection carries no password, so it must be typed
            // again.
            sslBox.IsChecked = connection.sslsecured;
        }

        private void connectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The constructor throws FormatException for a domain name without a backslash. In
                // that case the previous service and the state are left as they were.
                service = new AsyncService(serverBox.Text, domainNameBox.Text, passwordBox.Password, sslBox.IsChecked == true);
            }
            catch (FormatException ex)
            {
                ShowException(ex);
                return;
            }
            // Reset before the request, so a stale organization or role list can't be used while
            // discovery runs or after it fails.
            state.IsConnected = false;
            state.AreRolesRetrieved = false;
            organizationsBox.ItemsSource = null;
            rolesBox.ItemsSource = null;
            SetBackgroundWork(true);
            service.Execute(new RetrieveOrganizationsRequest(), response =>
            {
                // Selecting one of these organizations continues in
                // organizationsBox_SelectionChanged.
                organizationsBox.ItemsSource = ((RetrieveOrganizationsResponse)response).Details;
                SetBackgroundWork(false);
            }, ShowException);
        }

        private void organizationsBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OrganizationDetail organization = (OrganizationDetail)organizationsBox.SelectedItem;
            if (organization == null)
                return;
            try
            {
                // Points the service at the chosen organization's Organization Service endpoint.
                // If this fails, the window stays in the not-connected state that Connect set.
                service.InitializeService(organization.Endpoints[EndpointType.OrganizationService]);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                return;
            }
            state.IsConnected = true;
            state.AreRolesRetrieved = false;
            rolesBox.ItemsSource = null;
            // Cleared so the next role retrieval fetches metadata and privileges for this
            // organization instead of reusing another organization's.
            entities = null;
            privileges = null;

            // Keeps one saved connection per organization friendly name: an older entry of the
            // same name is replaced, then the whole list is rewritten to the file.
            connections.RemoveAll(c => c.Name == organization.FriendlyName);
            connections.Add(new Connection { Name = organization.FriendlyName, Server = serverBox.Text, DomainName = domainNameBox.Text, sslsecured = sslBox.IsChecked == true });
            serializer.SerializeObject(ConnectionsPath, connections);
            // The list is bound by reference, so Refresh is needed for the box to show the change.
            connectionsBox.Items.Refresh();
            UpdateButtons();
        }

        private void retrieveRolesButton_Click(object sender, RoutedEventArgs e)
        {
            SetBackgroundWork(true);
            // Fetches every role record with only these three columns.
            QueryExpression roleQuery = new QueryExpression("role") { ColumnSet = new ColumnSet("name", "roleid", "businessunitid") };
            service.Execute(new RetrieveMultipleRequest { Query = roleQuery }, rolesResponse =>
            {
                rolesBox.ItemsSource = ((RetrieveMultipleResponse)rolesResponse).EntityCollection.Entities;
                // Export waits for the metadata and privileges that the role sheets need.
                if (privileges != null)
                {
                    state.AreRolesRetrieved = true;
                    SetBackgroundWork(false);
                    return;
                }
                // Metadata is fetched first, then the privilege records. The callbacks are nested
                // so that AreRolesRetrieved is set only after both arrive. A failure at any stage
                // goes to ShowException and leaves the flag false; privileges stays null, so the
                // next retrieval fetches both again.
                service.Execute(new RetrieveAllEntitiesRequest { EntityFilters = EntityFilters.Entity | EntityFilters.Privileges }, metadataResponse =>
                {
                    entities = ((RetrieveAllEntitiesResponse)metadataResponse).EntityMetadata;
                    QueryExpression privilegeQuery = new QueryExpression("privilege") { ColumnSet = new ColumnSet("privilegeid", "name") };
                    service.Execute(new RetrieveMultipleRequest { Query = privilegeQuery }, privilegesResponse =>
                    {
                        privileges = ((RetrieveMultipleResponse)privilegesResponse).EntityCollection.Entities;
                        state.AreRolesRetrieved = true;
                        SetBackgroundWork(false);
                    }, ShowException);
                }, ShowException);
            }, ShowException);
        }

        private void rolesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateButtons();
        }

        private void exportButton_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied once, so later selection changes don't alter the count the
            // callbacks compare against.
            List<Entity> roles = rolesBox.SelectedItems.Cast<Entity>().ToList();
            // Keyed by role id, so each callback adds one entry no matter in which order the
            // responses arrive.
            Dictionary<string, DataSet> dataSets = new Dictionary<string, DataSet>();
            SetBackgroundWork(true);
            foreach (Entity role in roles)
            {
                // One request per selected role. The role goes along as parameters and comes back
                // as answered, which gives the callback its id and name.
                service.Execute(new RetrieveRolePrivilegesRoleRequest { RoleId = role.Id }, (response, parameters) =>
                {
                    Entity answered = (Entity)parameters;
                    dataSets[answered.Id.ToString()] = RoleSheet.GetDataSet(answered.GetAttributeValue<string>("name"),
                        ((RetrieveRolePrivilegesRoleResponse)response).RolePrivileges, entities, privileges);
                    // Only the callback that completes the set starts the export. With two roles,
                    // the first response makes the count 1 and the second makes it 2, which equals
                    // roles.Count. If any request fails, the count never reaches roles.Count, no
                    // workbook is written, and ShowException ends background work.
                    if (dataSets.Count == roles.Count)
                        ExcelHelper.GetExcel(dataSets, path =>
                        {
                            SetBackgroundWork(false);
                            MessageBox.Show(this, "Saved to " + path);
                        }, ShowException);
                }, (exception, parameters) => ShowException(exception), role);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Service is null if Connect never built one. Cancelling keeps pending callbacks from
            // running after the window closes.
            if (service != null)
                service.CancelAllOperations();
        }
    }
}
