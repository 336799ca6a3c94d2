/*
 * Contract for the smart-folder store that Program.cs registers as a singleton and passes to the
 * automatic folder thread. Most reads return XMLEncoder output as strings.
 * AppGetSmartFoldersForUser hands back its XML through a ref string, and Sec_setCreatorForEntity
 * reports through ref err and errorMessage. Most entityType parameters carry EntityType values as
 * plain integers, while Sec_getCreatorForEntity takes the enum itself.
 */
using System.Collections.Generic;
using System.Data;
using CvEntitiesMsg;

namespace GALLANIX.WebServer.Services
{
    public interface IAppFolderConfigDbContext
    {
        string AppSmartFolderPreview(int userId, int entityType, string ruleQuery);
        string AppSmartFolderGetPropertyDetails(int userId, int localeId, int entityType, int propID);
        string AppSmartFolderGetEnumValues(int userId, int localeId, int entityType, string enumName);
        /// <summary>
        /// Returns the id of the new smart_folder row; the parent comes from folderXml, not from a
        /// parameter.
        /// </summary>
        int CreateAppSmartFolder(string name, string description, int folderType, int flags, int reserved, string folderXml, string ruleQuery, int createdBy, int createdTime, int modifiedTime);
        void UpdateFolder(int folderId, string name, string description, int folderType, int flags, int reserved, string folderXml, string ruleQuery, int modifiedTime);
        string GetRawXml(int folderId);
        void AppSmartFolderDelete(int folderId);
        bool DoesFolderAlreadyExist(string name, int parentFolderId);
        void AppSmartFolderPopulateAssoc(int folderId, string ruleQuery);
        List<int> AppGetAutomaticFolders();
        DataTable GetFolderDetails(List<int> folderIds);
        List<int> AppSFGetSmartFolderForEntity(int userId, int entityType, int entityId);
        void AppSmartFolderUpdate(int entityId, int entityType);
        void AppGetSmartFoldersForUser(int userId, int folderType, int option, ref string xmlResult);
        string GetSmartFolderAssociations(string inputXml);
        void Sec_setCreatorForEntity(int userId, int reserved, string resource, ref int err, ref string errorMessage, int entityType, int entityId, int creatorId);
        int Sec_getCreatorForEntity(EntityType entityType, int entityId);
        void Sec_deleteSecurityAssociationsForEntity(int entityType, int entityId);
        AppMsg.SmartFolderSecurity GetSecurityAssociationForEntity(int userId, int entityType, int entityId);
        void DoAudit(string auditXml);
    }
}
