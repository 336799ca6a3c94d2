// Plain stand-ins for the product's native layer (EvExternalCppSharp): audit operation codes, the security
// setter, the CommServe permission check and the logging focus. Only user 1, the administrator, may manage.
using System;

namespace EvExternalCppSharp.EvGuiAuditCppSharp
{
    public enum GUIAuditOperation
    {
        AuditOperationCreate = 1,
        AuditOperationEdit,
        AuditOperationDelete
    }
}

namespace EvExternalCppSharp
{
    public class EntityPropertiespManagedCppSharp
    {
        public EntityPropertiespManagedCppSharp(int userId, int localeId, bool useCache)
        {
        }

        public int setSecurityNew(string securityXml, bool append, long entityType, int entityId, ref string errorMessage, bool checkPermission)
        {
            return 0;
        }
    }

    public class EvSecurityCheckManagedCppSharp : IDisposable
    {
        public EvSecurityCheckManagedCppSharp(int localeId)
        {
        }

        public bool canManageCommServe(int userId, int permission)
        {
            return userId == 1;
        }

        public void Dispose()
        {
        }
    }

    public static class CVPI_FocusCppSharp
    {
        public static int getFocus()
        {
            return 0;
        }
    }
}
