/*
 * Smart-folder and security storage on PostgreSQL through Npgsql. Each public method builds SQL
 * with positional $n parameters through command and runs it via execute, scalar, table or ids;
 * reads map rows into AppMsg objects that XMLEncoder turns into XML strings. The only shared state
 * is the NpgsqlDataSource made in the constructor, and each call creates and disposes its own
 * command. Stored rule queries are embedded as subqueries, so they must yield the columns that
 * follow the folder id in smart_folder_assoc. On create and update, a folder's parent_id is
 * derived from its XML.
 */
using System;
using System.Collections.Generic;
using System.Data;
using AppMsg;
using CvEntitiesMsg;
using Npgsql;
using XmlManagedMsg;

namespace GALLANIX.WebServer.Services
{
    public class AppFolderConfigDbContext : IAppFolderConfigDbContext
    {
        private readonly NpgsqlDataSource dataSource;

        public AppFolderConfigDbContext(string connectionString)
        {
            dataSource = NpgsqlDataSource.Create(connectionString);
        }

        /// <summary>
        /// Each argument becomes one unnamed parameter, bound by position: the first is $1 and the
        /// second $2. A placeholder used twice, like $1 in the property query, needs only one
        /// argument. Null becomes DBNull.Value, because a parameter whose Value is null is not sent
        /// as SQL NULL.
        /// </summary>
        private NpgsqlCommand command(string sql, object[] args)
        {
            NpgsqlCommand cmd = dataSource.CreateCommand(sql);
            foreach (object arg in args)
            {
                cmd.Parameters.Add(new NpgsqlParameter { Value = arg ?? DBNull.Value });
            }
            return cmd;
        }

        private void execute(string sql, params object[] args)
        {
            using (NpgsqlCommand cmd = command(sql, args))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// ExecuteScalar gives null when no row comes back and DBNull.Value when the first column
        /// is NULL; callers that test != null depend on the first case.
        /// </summary>
        private object scalar(string sql, params object[] args)
        {
            using (NpgsqlCommand cmd = command(sql, args))
            {
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Load copies every row before the reader and command are disposed, so the table stays
        /// usable afterwards.
        /// </summary>
        private DataTable table(string sql, params object[] args)
        {
            using (NpgsqlCommand cmd = command(sql, args))
            using (NpgsqlDataReader reader = cmd.ExecuteReader())
            {
                DataTable result = new DataTable();
                result.Load(reader);
                return result;
            }
        }

        /// <summary>
        /// Convert.ToInt32 accepts any numeric first column but throws OverflowException for values
        /// outside the int range.
        /// </summary>
        private List<int> ids(string sql, params object[] args)
        {
            List<int> result = new List<int>();
            foreach (DataRow row in table(sql, args).Rows)
            {
                result.Add(Convert.ToInt32(row[0]));
            }
            return result;
        }

        // PostgreSQL has no table hints
        private static string ruleSql(string ruleQuery)
        {
            // Replace is ordinal and case-sensitive, so only the exact lowercase with(nolock) is
            // removed; WITH(NOLOCK) or with (nolock) stay in the query.
            return ruleQuery.Replace("with(nolock)", "");
        }

        /// <summary>
        /// A folder with no parentEntity in its XML gets parent_id 0, which is also the value
        /// DoesFolderAlreadyExist must be given for a top-level name.
        /// </summary>
        private static int parentOf(string folderXml)
        {
            SmartFolderEntityInfo info = new SmartFolderEntityInfo();
            XMLDecoder.ReadXml(folderXml, info);
            return info.parentEntity != null ? info.parentEntity.smartFolderId : 0;
        }

        // rows of (folder id, entity id, entity type)
        private string associations(DataTable rows)
        {
            // Columns are read by position; row[2] becomes an EntityType unchecked, so 4 reads
            // back as APP_CLIENT_GROUP.
            SmartFolderAssociationsResp response = new SmartFolderAssociationsResp { associations = new List<SmartFolderAssociation>() };
            foreach (DataRow row in rows.Rows)
            {
                response.associations.Add(new SmartFolderAssociation { smartFolderId = Convert.ToInt32(row[0]), entityId = Convert.ToInt32(row[1]), entityType = (EntityType)Convert.ToInt32(row[2]) });
            }
            return XMLEncoder.encode(response);
        }

        public string AppSmartFolderPreview(int userId, int entityType, string ruleQuery)
        {
            // The leading 0 fills the folder-id column so that rows match the three-column layout
            // associations reads; userId and entityType do not affect the query.
            return associations(table("select 0, q.* from (" + ruleSql(ruleQuery) + ") q"));
        }

        public string AppSmartFolderGetPropertyDetails(int userId, int localeId, int entityType, int propID)
        {
            List<SmartFolderProperty> properties = new List<SmartFolderProperty>();
            // With propID 7, the row with prop_id 7 matches whatever its folder type; with propID
            // 0, every property of folder type entityType matches. The hard casts need integer,
            // text and boolean columns, while enum_name may be NULL.
            foreach (DataRow row in table("select prop_id, prop_type, label, func_name, is_complex, enum_name from sf_property where prop_id = $1 or ($1 = 0 and folder_type = $2) order by prop_id", propID, entityType).Rows)
            {
                properties.Add(new SmartFolderProperty { propID = (int)row[0], propType = (SmartFolderPropType)(int)row[1], label = (string)row[2], funcName = (string)row[3], isComplex = (bool)row[4], enumName = row[5] as string });
            }
            // A zero propID returns the list wrapped in SmartFolderPropListResp; otherwise the
            // call returns the single property, or an empty SmartFolderProperty when nothing
            // matched.
            if (propID == 0)
            {
                return XMLEncoder.encode(new SmartFolderPropListResp { properties = properties });
            }
            return XMLEncoder.encode(properties.Count > 0 ? properties[0] : new SmartFolderProperty());
        }

        public string AppSmartFolderGetEnumValues(int userId, int localeId, int entityType, string enumName)
        {
            SmartFolderEnumValuesResp response = new SmartFolderEnumValuesResp { values = new List<SmartFolderEnumValue>() };
            foreach (DataRow row in table("select value, name from sf_enum_value where enum_name = $1 order by value", enumName ?? "").Rows)
            {
                response.values.Add(new SmartFolderEnumValue { value = (int)row[0], name = (string)row[1] });
            }
            return XMLEncoder.encode(response);
        }

        public int CreateAppSmartFolder(string name, string description, int folderType, int flags, int reserved, string folderXml, string ruleQuery, int createdBy, int createdTime, int modifiedTime)
        {
            // The (int) unboxing needs a 32-bit id column; reserved is not stored.
            return (int)scalar("insert into smart_folder (name, description, folder_type, flags, parent_id, folder_xml, rule_query, created_by, created_time, modified_time) values ($1, $2, $3, $4, $5, $6, $7, $8, $9, $10) returning id",
                name, description, folderType, flags, parentOf(folderXml), folderXml, ruleQuery, createdBy, createdTime, modifiedTime);
        }

        public void UpdateFolder(int folderId, string name, string description, int folderType, int flags, int reserved, string folderXml, string ruleQuery, int modifiedTime)
        {
            // folderId comes first because the WHERE clause uses $1; created_by and created_time
            // are left unchanged.
            execute("update smart_folder set name = $2, description = $3, folder_type = $4, flags = $5, parent_id = $6, folder_xml = $7, rule_query = $8, modified_time = $9 where id = $1",
                folderId, name, description, folderType, flags, parentOf(folderXml), folderXml, ruleQuery, modifiedTime);
        }

        public string GetRawXml(int folderId)
        {
            // The as-cast returns null both when the folder does not exist and when folder_xml is
            // NULL.
            return scalar("select folder_xml from smart_folder where id = $1", folderId) as string;
        }

        public void AppSmartFolderDelete(int folderId)
        {
            // This statement removes nothing from smart_folder_assoc or the security tables.
            execute("delete from smart_folder where id = $1", folderId);
        }

        public bool DoesFolderAlreadyExist(string name, int parentFolderId)
        {
            // Name and parent are matched together, so the same name may exist under different
            // parents.
            return scalar("select 1 from smart_folder where name = $1 and parent_id = $2", name, parentFolderId) != null;
        }

        public void AppSmartFolderPopulateAssoc(int folderId, string ruleQuery)
        {
            // a manual folder's members are not the rule's: its rule query is not whole SQL when it has no rule
            if (scalar("select 1 from smart_folder where id = $1 and flags & 1 = 1", folderId) == null)
            {
                // With flags 3, the bit test passes (3 & 1 = 1); with flags 2, the method returns
                // here and leaves the associations untouched.
                return;
            }
            // Delete then insert replaces the whole membership; the two statements run separately,
            // so a rule query that fails leaves the folder with no associations.
            execute("delete from smart_folder_assoc where folder_id = $1", folderId);
            execute("insert into smart_folder_assoc select $1, q.* from (" + ruleSql(ruleQuery) + ") q", folderId);
        }

        public List<int> AppGetAutomaticFolders()
        {
            // Uses the same flags bit test as AppSmartFolderPopulateAssoc, so these are the
            // folders that method refreshes.
            return ids("select id from smart_folder where flags & 1 = 1 order by id");
        }

        public DataTable GetFolderDetails(List<int> folderIds)
        {
            return table("select id, name, folder_xml, folder_type from smart_folder where id = any($1) order by id", folderIds.ToArray());
        }

        public List<int> AppSFGetSmartFolderForEntity(int userId, int entityType, int entityId)
        {
            // userId and entityId do not narrow the result: every automatic folder of that type is
            // returned.
            return ids("select id from smart_folder where flags & 1 = 1 and folder_type = $1 order by id", entityType);
        }

        public void AppSmartFolderUpdate(int entityId, int entityType)
        {
            string entities;
            // Only workflows and client groups are checked. CLIENT_GROUP equals APP_CLIENT_GROUP,
            // so type 4 takes that branch, and any other type returns without changes.
            switch ((EntityType)entityType)
            {
                case EntityType.WORKFLOW: entities = "WF_Definition where WorkflowId"; break;
                case EntityType.CLIENT_GROUP: entities = "app_clientgroup where id"; break;
                default: return;
            }
            // For type 5 and id 12, this runs select 1 from WF_Definition where WorkflowId = $1,
            // with the unquoted names folded to lowercase by PostgreSQL. No row means the entity
            // is gone, and its associations in every folder are deleted.
            if (scalar("select 1 from " + entities + " = $1", entityId) == null)
            {
                execute("delete from smart_folder_assoc where entity_id = $1 and entity_type = $2", entityId, entityType);
            }
        }

        public void AppGetSmartFoldersForUser(int userId, int folderType, int option, ref string xmlResult)
        {
            SmartFoldersResp response = new SmartFoldersResp { folders = new List<SmartFolderEntityInfo>() };
            // $1 serves both the creator test and the sharing test. Shared folders are found
            // through sec_association rows typed ClientLocalSmartFolder (0) whose entity_id is the
            // folder id; option is not used.
            foreach (DataRow row in table("select id, folder_xml from smart_folder f where folder_type = $2 and (created_by = $1 or exists (select 1 from sec_association s where s.entity_type = $3 and s.entity_id = f.id and s.user_id = $1)) order by id",
                userId, folderType, (int)EntityType.ClientLocalSmartFolder).Rows)
            {
                SmartFolderEntityInfo info = new SmartFolderEntityInfo();
                XMLDecoder.ReadXml((string)row[1], info);
                // Throws if the stored XML produced no folder; the row id replaces any id held in
                // the XML.
                info.folder.smartFolderId = (int)row[0];
                response.folders.Add(info);
            }
            xmlResult = XMLEncoder.encode(response);
        }

        public string GetSmartFolderAssociations(string inputXml)
        {
            SmartFolderEntity folder = new SmartFolderEntity();
            XMLDecoder.ReadXml(inputXml, folder);
            // Only smartFolderId is taken from the input XML; results are ordered by entity type,
            // then entity id.
            return associations(table("select folder_id, entity_id, entity_type from smart_folder_assoc where folder_id = $1 order by entity_type, entity_id", folder.smartFolderId));
        }

        public void Sec_setCreatorForEntity(int userId, int reserved, string resource, ref int err, ref string errorMessage, int entityType, int entityId, int creatorId)
        {
            // The insert has no column list, so the values follow the column order of sec_creator;
            // on a conflict, the existing creator is replaced.
            execute("insert into sec_creator values ($1, $2, $3) on conflict (entity_type, entity_id) do update set user_id = $3", entityType, entityId, creatorId);
            // err is set only after the statement succeeds; errorMessage, userId, reserved and
            // resource are not used.
            err = 0;
        }

        public int Sec_getCreatorForEntity(EntityType entityType, int entityId)
        {
            // A missing row gives null, which ?? turns into 0; a NULL user_id gives DBNull, which
            // the int cast rejects.
            return (int)(scalar("select user_id from sec_creator where entity_type = $1 and entity_id = $2", (int)entityType, entityId) ?? 0);
        }

        public void Sec_deleteSecurityAssociationsForEntity(int entityType, int entityId)
        {
            // The creator row is removed only if this first delete does not throw.
            execute("delete from sec_association where entity_type = $1 and entity_id = $2", entityType, entityId);
            execute("delete from sec_creator where entity_type = $1 and entity_id = $2", entityType, entityId);
        }

        public SmartFolderSecurity GetSecurityAssociationForEntity(int userId, int entityType, int entityId)
        {
            SmartFolderSecurity security = new SmartFolderSecurity { associations = new List<SmartFolderSecurityAssociation>() };
            // No rows gives an empty associations list; userId does not filter the query.
            foreach (DataRow row in table("select user_id, role_id from sec_association where entity_type = $1 and entity_id = $2 order by user_id", entityType, entityId).Rows)
            {
                security.associations.Add(new SmartFolderSecurityAssociation { userId = (int)row[0], roleId = (int)row[1] });
            }
            return security;
        }

        public void DoAudit(string auditXml)
        {
            execute("insert into audit (audit_xml) values ($1)", auditXml);
        }
    }
}
