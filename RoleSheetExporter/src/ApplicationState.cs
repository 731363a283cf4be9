/*
 * Holds three flags for the app's state: whether background work is running, whether a connection
 * is made, and whether roles have been retrieved. All three start false.
 */
namespace RoleSheetExporter
{
    public class ApplicationState
    {
        public bool InBackgroundWork;
        public bool IsConnected;
        public bool AreRolesRetrieved;

        public ApplicationState()
        {
            InBackgroundWork = false;
            IsConnected = false;
            AreRolesRetrieved = false;
        }

    }
}
