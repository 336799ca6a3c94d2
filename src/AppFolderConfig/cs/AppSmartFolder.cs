/*
 * Handles smart-folder requests that arrive as XML. AppManageFolder decodes each request by
 * message type, and for folder operations it builds an AppFolder around the decoded folder info
 * and runs fetch, create, update, delete or preview against the folder database context. AppFolder
 * turns the folder's rule tree into a query through RuleGenerator, stores the folder with that
 * query, repopulates its member associations, applies creator and security settings, and writes an
 * audit record carrying the old and new XML. Errors are collected in AppFolder.errorString and
 * retVal rather than thrown, and AppManageFolder turns them into the XML it leaves in OutputXml. A
 * background loop reruns the update path for every automatic folder on a fixed interval.
 */
using System;
using System.Collections.Generic;
using System.Text;
using EvExternalCppSharp.EvGuiAuditCppSharp;
using XmlManagedMsg;
using CvEntitiesMsg;
using System.Threading;
using System.Data;
using ManagedLogging;

namespace AppFolderConfigN
{

    /// <summary>
    /// Wraps one folder request. The constructor captures the user, locale and decoded folder info,
    /// and each operation reads and mutates that info and the public status fields. T is the
    /// folder's entity type; it is converted to int for preview and to EntityType for rule
    /// generation, so it must be convertible to both.
    /// </summary>
    public class AppFolder<T>
    {
        private readonly ManagedLoggerDynamic _debug = Singleton.Logger;
        /// <summary>
        /// Starts as the id carried in the request info; createFolder replaces it with the id
        /// returned by the database, and callers read it back afterwards.
        /// </summary>
        public int folderId { get; set; } = 0;
        public int parentfolderId { get; set; } = 0;
        /// <summary>
        /// Accumulates messages across one operation; permission failures clear it first so that
        /// only their message is returned.
        /// </summary>
        public StringBuilder errorString { get; set; } = null;
        /// <summary>
        /// 0 means success, and it is set to 1 on permission, duplicate-name and fetch failures.
        /// ManageFolder reads this value, not the methods' return values, to choose the error
        /// response.
        /// </summary>
        public int retVal { get; set; } = 0;
        GALLANIX.WebServer.Services.IAppFolderConfigDbContext appFolderContext;
        private T entityType;
        private int userId;
        private int localeId;
        /// <summary>
        /// Decoded request payload. fetchFolder overwrites it from the stored XML, and the other
        /// operations encode it for storage or audit.
        /// </summary>
        private AppMsg.SmartFolderEntityInfo info;

        public AppFolder(T inEntityType, int inUserId, int inLocaleId,
            AppMsg.SmartFolderEntityInfo inInfo, GALLANIX.WebServer.Services.IAppFolderConfigDbContext inAppFolderContext)
        {
            appFolderContext = inAppFolderContext;
            entityType = inEntityType;
            userId = inUserId;
            localeId = inLocaleId;
            info = inInfo;
            folderId = inInfo.folder.smartFolderId;
            errorString = new StringBuilder();
            retVal = 0;
            parentfolderId = 0;
            // A missing parent or a non-positive parent id both leave parentfolderId at 0, which
            // the rest of the class treats as a top-level folder.
            if (info.parentEntity != null && info.parentEntity.smartFolderId > 0)
            {
                parentfolderId = info.parentEntity.smartFolderId;
            }
        }

        /// <summary>
        /// Builds the flag bits stored with the folder. Example: an automatic folder whose parent
        /// is 5 gets AUTOMATIC_FOLDER | CHILD_FOLDER, while a manual top-level folder gets 0.
        /// </summary>
        public int smartFolderFlags()
        {
            int flags = 0;
            if (info.isAutomatic == true)
            {
                flags |= (int)FolderFlagType.AUTOMATIC_FOLDER;
            }
            if (parentfolderId > 0)
            {
                flags |= (int)FolderFlagType.CHILD_FOLDER;
            }

            return flags;
        }

        /// <summary>
        /// Returns the database preview for the current rule tree without storing anything; the
        /// entity type is passed as its int value.
        /// </summary>
        public string previewFolder()
        {
            string ruleQuery = getRuleQuery();
            return appFolderContext.AppSmartFolderPreview(userId, (int)Convert.ChangeType(entityType, typeof(int)), ruleQuery);
        }

        /// <summary>
        /// Renders a single rule's operator and value as readable text for ruleStringGenerated. A
        /// rule group is first copied field by field into a plain rule so that both shapes share
        /// one switch; any other object leaves an empty rule.
        /// </summary>
        private static string generateRuleStringForRule(object inputRule)
        {
            AppMsg.SmartFolderRule rule = new AppMsg.SmartFolderRule();
            if (inputRule is AppMsg.SmartFolderRuleGroup)
            {
                rule.propID = ((AppMsg.SmartFolderRuleGroup)inputRule).propID;
                rule.propType = ((AppMsg.SmartFolderRuleGroup)inputRule).propType;
                rule.filterID = ((AppMsg.SmartFolderRuleGroup)inputRule).filterID;
                rule.value = ((AppMsg.SmartFolderRuleGroup)inputRule).value;
                rule.secValue = ((AppMsg.SmartFolderRuleGroup)inputRule).secValue;
            }
            else if (inputRule is AppMsg.SmartFolderRule)
            {
                rule = (AppMsg.SmartFolderRule)inputRule;
            }

            StringBuilder RuleString = new StringBuilder();
            AppMsg.SmartFolderFilterLabel filterId = (AppMsg.SmartFolderFilterLabel)rule.filterID;
            // When value is null, the secondary value stands in, so a rule that only sets secValue
            // still renders a value.
            string firstValue = rule.value;
            if (rule.value == null)
            {
                firstValue = rule.secValue;
            }

            switch (filterId)
            {
                //Boolean
                case AppMsg.SmartFolderFilterLabel.True:
                    // Boolean filters carry no value and no surrounding spaces, unlike every other
                    // case.
                    RuleString.Append("is true");
                    break;
                case AppMsg.SmartFolderFilterLabel.False:
                    RuleString.Append("is false");
                    break;

                //String
                case AppMsg.SmartFolderFilterLabel.Contains:
                    // Example: Contains with value "abc" yields " contains abc "; the caller adds
                    // its own spaces around this.
                    RuleString.Append(" contains ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.DoesNotContain:
                    RuleString.Append(" does not contain ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.Is:
                    RuleString.Append(" is ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.IsNot:
                    RuleString.Append(" is not ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.StartsWith:
                    RuleString.Append(" starts with ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.EndsWith:
                    RuleString.Append(" ends with ").Append(firstValue).Append(" ");
                    break;

                //Integer Float and TimeValue
                case AppMsg.SmartFolderFilterLabel.EqualTo:
                    RuleString.Append(" equal to ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.AnyInSelection:
                    RuleString.Append(" any in selection ").Append(firstValue).Append(" ");
                    break;


                case AppMsg.SmartFolderFilterLabel.NotEqualTo:
                    RuleString.Append(" not equal to ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.NotInSelection:
                    RuleString.Append(" not in selection ").Append(firstValue).Append(" ");
                    break;

                case AppMsg.SmartFolderFilterLabel.GreaterThan:
                    RuleString.Append(" greater than ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.LessThan:
                    RuleString.Append(" less than ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.GreaterThanOrEqualTo:
                    RuleString.Append(" greater than or equal to ").Append(firstValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.LessThanOrEqualTo:
                    RuleString.Append(" less than or equal to ").Append(firstValue).Append(" ");
                    break;
                // Range filters print both values. Example: value "10" and secValue "20" give "
                // between 10 and 20 ".
                case AppMsg.SmartFolderFilterLabel.Between:
                    RuleString.Append(" between ").Append(firstValue).Append(" and ").Append(rule.secValue).Append(" ");
                    break;
                case AppMsg.SmartFolderFilterLabel.NotBetween:
                    RuleString.Append(" not in ").Append(firstValue).Append(" and ").Append(rule.secValue).Append(" ");
                    break;
                // Unknown filter ids render as an empty string, so the caller's text ends up as
                // just the property label and spaces.
                default:
                    break;
            }

            return RuleString.ToString();
        }

        /// <summary>
        /// Walks the rule tree depth-first and fills each node's ruleIndex and ruleStringGenerated
        /// in place, so the encoded info used for storage or audit carries readable rule text. The
        /// root is called with index 0, and each child gets its position in its parent's rules
        /// list.
        /// </summary>
        private void ComputeSFRuleString(AppMsg.SmartFolderRuleGroup ruleGrpInfo, int index, int localeId)
        {
            if (ruleGrpInfo == null)
            {
                return;
            }

            AppMsg.SmartFolderProperty property = new AppMsg.SmartFolderProperty();
            StringBuilder RuleString = new StringBuilder();
            // The index is set even on pure grouping nodes, which get no text below.
            ruleGrpInfo.ruleIndex = index;

            //Assign operator string and clause index to rule and rule groups
            if (ruleGrpInfo.propID != 0 && ruleGrpInfo.propType != 0)
            {
                // Only nodes naming both a property and a property type get text. The property
                // label is looked up per node through the database context, so each such node
                // costs one call.
                XmlManagedMsg.XMLDecoder.ReadXml(appFolderContext.AppSmartFolderGetPropertyDetails(userId, localeId, (int)ruleGrpInfo.propType, ruleGrpInfo.propID), property);
                RuleString.Append(property.label);
                RuleString.Append(" ").Append(generateRuleStringForRule(ruleGrpInfo)).Append(" ");
                // Example: label "Name" with Contains "abc" stores "Name  contains abc  ", with
                // doubled spaces from the joins.
                ruleGrpInfo.ruleStringGenerated = RuleString.ToString();
            }

            if (ruleGrpInfo.rules != null)
            {
                for (int i = 0; i < ruleGrpInfo.rules.Count; i++)
                {
                    // Null child entries are skipped rather than recursed into.
                    if (ruleGrpInfo.rules[i].rule != null)
                    {
                        ComputeSFRuleString(ruleGrpInfo.rules[i].rule, i, localeId);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a new folder, and the order of steps matters. The parent permission check runs
        /// before anything is written, the rule query and rule text are computed before info is
        /// encoded for storage, and the new id must exist before associations, creator and security
        /// are applied. Returns 1 only on permission failure; a duplicate name returns 0 with
        /// retVal set to 1, and creator or security failures only add text to errorString.
        /// </summary>
        public int createFolder()
        {
            int err = 0;
            string resource = "31,107";
            string errorMessage = "";
            string smartFolderquery = "";
            string smartFolderName = info.folder.smartFolderName ?? "";
            // For a child folder, the user must be allowed to manage the parent; a top-level
            // folder (parent 0) skips the check.
            if (parentfolderId != 0 && canUserDeleteOrUpdateFolder(userId, parentfolderId) == false)
            {
                errorString.Clear();
                errorString.Append("OPERATION FAILED: User does not have permission.");
                retVal = 1;
                return 1;
            }
            // Manual folders keep an empty query string and untouched rule text.
            if (info.isAutomatic == true)
            {
                smartFolderquery = getRuleQuery();
                this.ComputeSFRuleString(info.folderRule, 0, localeId);
            }
            // Names are compared within the same parent, so the same name may exist under
            // different parents.
            if (appFolderContext.DoesFolderAlreadyExist(smartFolderName, parentfolderId))
            {
                errorString.AppendFormat("{0} folder already exist.", smartFolderName);
                retVal = 1;
                return 0;
            }
            // folderId is taken from the return value here, and ManageFolder later writes it back
            // into the response. Creation time is passed as Unix seconds narrowed to int.
            this.folderId = appFolderContext.CreateAppSmartFolder(smartFolderName, info.description ?? "", (int)info.folder.folderType, smartFolderFlags(), 0, XMLEncoder.encode(info), smartFolderquery, userId, (int)Util.GetUnixTime(DateTime.Now), 0);

            // Fills the folder's members from the rule query now that the id exists.
            populateAssoc();

            // Recording the creator matters beyond bookkeeping: canUserDeleteOrUpdateFolder grants
            // later updates and deletes to the user whose id matches this creator.
            appFolderContext.Sec_setCreatorForEntity(userId, 0, resource, ref err, ref errorMessage, (int)EntityType.ClientLocalSmartFolder, folderId, userId);
            if (err != 0)
            {
                _debug.Log("Failed to set creator on the folder entity with error [{0}] code [{1}]", errorMessage, err);
                errorString.AppendFormat("Failed to set creator on the folder entity with error [{0}] code [{1}]", errorMessage, err);
            }
            // Security is applied only when associations were supplied and the folder got a
            // nonzero id.
            if (info.folderSecurity != null && info.folderSecurity.associations != null && this.folderId != 0)
            {
                err = new EvExternalCppSharp.EntityPropertiespManagedCppSharp(userId, localeId, false).setSecurityNew(XMLEncoder.encode(info.folderSecurity), false, (long)EntityType.ClientLocalSmartFolder, folderId, ref errorMessage, true);
                if (err != 0)
                {

                    _debug.Log("Failed to set security {0} on the folder entity with error [{1}] code [{2}]", XMLEncoder.encode(info.folderSecurity.associations), errorMessage, err);
                    errorString.AppendFormat("Failed to set security on the folder entity with error [{0}] code [{1}]", errorMessage, err);
                }
            }
            // A create is audited with an empty old XML and the full encoded info as the new XML.
            doAudit(GUIAuditOperation.AuditOperationCreate, "", XMLEncoder.encode(info));
            return 0;
        }

        /// <summary>
        /// Allows the change when the user is the recorded creator of the folder. Otherwise it
        /// falls back to a broader permission check on the security-check object, which is disposed
        /// after the call.
        /// </summary>
        public bool canUserDeleteOrUpdateFolder(int userId, int folderId)
        {
            bool allowed = false;
            int ownerResult = appFolderContext.Sec_getCreatorForEntity(EntityType.ClientLocalSmartFolder, folderId);

            if (userId == ownerResult)
            {
                allowed = true;
            }
            else
            {
                using (var securityCheck = new EvExternalCppSharp.EvSecurityCheckManagedCppSharp(localeId))
                {
                    allowed = securityCheck.canManageCommServe(userId, 2);
                }
            }
            return allowed;

        }
        /// <summary>
        /// Rewrites an existing folder from info. The stored XML is read before the update so that
        /// the audit can show the previous state. Rule text is computed for both the old and new
        /// state only after the write, so it appears in the audit record but not in the stored XML.
        /// </summary>
        public int updateFolder()
        {
            string oldXml = null;
            if (canUserDeleteOrUpdateFolder(userId, folderId) == false)
            {
                errorString.Clear();
                errorString.Append("OPERATION FAILED: User does not have permission.");
                retVal = 1;
                return 1;
            }
            oldXml = appFolderContext.GetRawXml(folderId);

            // Unlike createFolder, the rule query is computed here for every folder type, and the
            // name is passed without a null default.
            appFolderContext.UpdateFolder(folderId, info.folder.smartFolderName, info.description ?? "", (int)info.folder.folderType, smartFolderFlags(), 0, XMLEncoder.encode(info), getRuleQuery(), (int)Util.GetUnixTime(DateTime.Now));

            // Membership is recomputed on every update, which is how the periodic loop refreshes
            // automatic folders.
            populateAssoc();

            // Here security is reapplied whenever folderSecurity is present, even without
            // associations.
            if (info.folderSecurity != null && this.folderId != 0)
            {
                string errorMessageSet = "";
                int err = new EvExternalCppSharp.EntityPropertiespManagedCppSharp(userId, localeId, false).setSecurityNew(XMLEncoder.encode(info.folderSecurity), false, (long)EntityType.ClientLocalSmartFolder, folderId, ref errorMessageSet, true);
                if (err != 0)
                {
                    _debug.Log("Failed to set security {0} on the folder entity with error [{1}] code [{2}]", XMLEncoder.encode(info.folderSecurity.associations), errorMessageSet, err);
                    errorString.AppendFormat("Failed to set security on the folder entity with error [{0}] code [{1}]", errorMessageSet, err);
                }
            }
            AppMsg.SmartFolderEntityInfo oldInfo = new AppMsg.SmartFolderEntityInfo();
            XmlManagedMsg.XMLDecoder.ReadXml(oldXml, oldInfo);
            // The previous state is rebuilt as an object so its rule text can be computed the same
            // way as the new state's.
            ComputeSFRuleString(info.folderRule, 0, localeId);
            ComputeSFRuleString(oldInfo.folderRule, 0, localeId);
            doAudit(GUIAuditOperation.AuditOperationEdit, XMLEncoder.encode(oldInfo), XMLEncoder.encode(info));
            return 0;
        }
        /// <summary>
        /// Deletes a folder after a permission check. The folder is fetched first so that info
        /// holds the stored name and rules for the audit; then the folder and its security
        /// associations are removed.
        /// </summary>
        public int deleteFolder()
        {
            if (canUserDeleteOrUpdateFolder(userId, folderId) == false)
            {
                errorString.Clear();
                errorString.Append("OPERATION FAILED: User does not have permission.");
                retVal = 1;
                return 1;
            }
            //Fetch the folder that's going to be deleted. 
            fetchFolder();
            appFolderContext.AppSmartFolderDelete(folderId);
            appFolderContext.Sec_deleteSecurityAssociationsForEntity((int)EntityType.ClientLocalSmartFolder, folderId);
            // Rule text is filled on the fetched rules so that the audit's old XML is readable.
            ComputeSFRuleString(info.folderRule, 0, localeId);

            // A delete is audited with the fetched state as the old XML and an empty new XML.
            doAudit(GUIAuditOperation.AuditOperationDelete, XMLEncoder.encode(info), "");
            return 0;
        }


        /// <summary>
        /// Loads the stored folder into info, replacing the request's fields, and then attaches the
        /// folder's security associations. A missing folder sets retVal to 1 and adds a message,
        /// yet the method still returns 0 and still queries security.
        /// </summary>
        public int fetchFolder()
        {
            string rawXml = appFolderContext.GetRawXml(info.folder.smartFolderId);
            if (rawXml != null)
            {
                XmlManagedMsg.XMLDecoder.ReadXml(rawXml, info);
            }
            else
            {
                errorString.AppendFormat("Failed to fetch folder{0} folderDetails users{1}", info.folder.smartFolderId, userId);
                retVal = 1;
            }
            //fetch folder security too. 
            info.folderSecurity = appFolderContext.GetSecurityAssociationForEntity(userId, (int)EntityType.ClientLocalSmartFolder, folderId);
            return 0;
        }


        /// <summary>
        /// Sends one audit record with a single message container whose only argument is the folder
        /// name; the message id and argument type are fixed. info.folder.smartFolderName must be
        /// non-null because its Length is read. Always returns 0.
        /// </summary>
        public int doAudit(GUIAuditOperation operation, string oldXml, string newXml)
        {
            ApiMsg.SetAuditRequest auditReq = new ApiMsg.SetAuditRequest();

            auditReq.operationId = (int)operation;
            auditReq.userId = userId;
            auditReq.oldXml = oldXml;
            auditReq.newXml = newXml;
            auditReq.auditXml = new AppMsg.AuditEvMessageContainerListXML();
            auditReq.auditXml.guiParam = new List<AppMsg.AuditEvMessageContainerXML>();
            auditReq.auditXml.guiParam.Add(new AppMsg.AuditEvMessageContainerXML());
            auditReq.auditXml.guiParam[0].nMessageID = 0x55000673;
            auditReq.auditXml.guiParam[0].msgType = 0;
            auditReq.auditXml.guiParam[0].msgEntities = new AppMsg.EvMessageEntitiesXML();
            auditReq.auditXml.guiParam[0].ai = new List<AppMsg.AuditArgumentInfoXML>();
            auditReq.auditXml.guiParam[0].ai.Add(new AppMsg.AuditArgumentInfoXML());
            auditReq.auditXml.guiParam[0].ai[0].stringArg = info.folder.smartFolderName;
            auditReq.auditXml.guiParam[0].ai[0].type = 11;
            auditReq.auditXml.guiParam[0].ai[0].size = (ulong)info.folder.smartFolderName.Length;
            string inXml = XMLEncoder.encode(auditReq);
            appFolderContext.DoAudit(inXml);
            return 0;
        }
        /// <summary>
        /// Asks the database to recompute this folder's member associations from a freshly
        /// generated rule query; folderId must already be the stored id.
        /// </summary>
        public int populateAssoc()
        {
            appFolderContext.AppSmartFolderPopulateAssoc(folderId, getRuleQuery());
            return 0;
        }

        /// <summary>
        /// Generates the database query for info.folderRule from the entity type, user and locale.
        /// Each operation that needs the query calls this afresh, so the query reflects the current
        /// info.
        /// </summary>
        public string getRuleQuery()
        {
            RuleGenerator ruleGenerator = new RuleGenerator((EntityType)Convert.ChangeType(entityType, typeof(EntityType)), appFolderContext);
            return ruleGenerator.generateRule(userId, localeId, info.folderRule);
        }

    }

    /// <summary>
    /// Entry point for folder messages. It dispatches on message type, leaves the reply in
    /// OutputXml, and also hosts the periodic refresh of automatic folders. It keeps no per-request
    /// state besides OutputXml.
    /// </summary>
    public class AppManageFolder
    {
        private static readonly ManagedLoggerDynamic _debug = Singleton.Logger;
        /// <summary>
        /// Set by each handler; it stays null for message types the dispatcher does not handle.
        /// </summary>
        public string OutputXml { get; protected set; }
        GALLANIX.WebServer.Services.IAppFolderConfigDbContext appFolderContext;
        public AppManageFolder(GALLANIX.WebServer.Services.IAppFolderConfigDbContext inAppFolderContext)
        {
            appFolderContext = inAppFolderContext;
        }

        /// <summary>
        /// Runs the refresh loop on a new thread that is not marked as background; the loop has no
        /// exit.
        /// </summary>
        public void startAutomaticSmartFolderThread()
        {
            var t = new Thread(AutomaticSmartFolderThread);
            t.Start();
        }

        public void AutomaticSmartFolderThread()
        {
            _debug.LogFunction(3, "AutomaticSmartFolderThread", 0, "Started");
            // Waits two minutes before the first pass, then repeats every 30 minutes.
            Thread.Sleep(120 * 1000);
            while (true)
            {
                try
                {
                    _debug.LogFunction(3, "AutomaticSmartFolderThread", 0, "Automatic update operation Started.");
                    List<int> resultSmartFolder = appFolderContext.AppGetAutomaticFolders();
                    updateFolders(resultSmartFolder);
                    _debug.LogFunction(3, "AutomaticSmartFolderThread", 0, "Automatic update operation Completed.");
                }
                catch (Exception e)
                {
                    // A failure in one pass is logged, and the loop continues at the next
                    // interval.
                    _debug.LogFunction("AutomaticSmartFolderThread", 0, "Automatic SmartFolder Thread failed. Execption {0}, stack trace \n{1}", e.GetType(), e.StackTrace);
                }
                Thread.Sleep(30 * 60 * 1000);
            }
        }


        /// <summary>
        /// Runs updateFolder for each listed folder, which regenerates its query and repopulates
        /// its members.
        /// </summary>
        public void updateFolders(List<int> folderIds)
        {
            foreach (var item in GetFolderDetails(folderIds))
            {
                // Each folder is built with user 1 and locale 0 in GetFolderDetails, so the
                // permission check inside updateFolder is made for user 1.
                item.updateFolder();
                _debug.LogFunction(3, "updateFolders", 0, "Processing automatic smart folder {0}", item.folderId);
            }
        }

        /// <summary>
        /// Builds one AppFolder per returned row from column 0 (folder id), column 2 (stored folder
        /// XML) and column 3 (entity type). A null or empty table yields an empty list.
        /// </summary>
        public List<AppFolder<EntityType>> GetFolderDetails(List<int> folderIds)
        {
            DataTable dataTable = appFolderContext.GetFolderDetails(folderIds);
            List<AppFolder<EntityType>> appFolders = new List<AppFolder<EntityType>>();

            if (dataTable != null && dataTable.Rows != null && dataTable.Rows.Count > 0)
            {
                foreach (DataRow row in dataTable.Rows)
                {
                    string folderDetails = Convert.ToString(row[2]);
                    int folderType = Convert.ToInt32(row[3]);
                    AppMsg.SmartFolderEntityInfo entityInfo = new AppMsg.SmartFolderEntityInfo();
                    XmlManagedMsg.XMLDecoder.ReadXml(folderDetails, entityInfo);
                    AppFolder<EntityType> folder = new AppFolder<EntityType>((EntityType)folderType, 1, 0, entityInfo, appFolderContext);
                    // The row id overrides the id decoded from the XML, so updates target the row
                    // that was returned.
                    folder.folderId = Convert.ToInt32(row[0]);
                    appFolders.Add(folder);
                }
            }

            return appFolders;
        }


        /// <summary>
        /// Reads the entity from the request and asks the database to refresh manual-folder
        /// membership for it. Only workflow and client-group entities get their id; other types
        /// pass id 0.
        /// </summary>
        public int updateManualFolder(int userId, int localeId, string inXml)
        {
            AppMsg.UpdateFolderEntity data = new AppMsg.UpdateFolderEntity();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, data);
            int entityFolderType = (int)data.entity._type_;
            int entityId = 0;
            if (data.entity._type_ == EntityType.WORKFLOW)
            {
                entityId = data.entity.workflowId;
            }
            else if (data.entity._type_ == EntityType.CLIENT_GROUP)
            {
                entityId = data.entity.clientGroupId;
            }

            appFolderContext.AppSmartFolderUpdate(entityId, entityFolderType);
            return 0;
        }

        /// <summary>
        /// Extracts the entity the same way as updateManualFolder, then updates every smart folder
        /// the database lists for that entity.
        /// </summary>
        public int updateSmartFolder(int userId, int localeId, string inXml)
        {
            AppMsg.UpdateFolderEntity data = new AppMsg.UpdateFolderEntity();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, data);
            int entityFolderType = (int)data.entity._type_;
            int entityId = 0;
            if (data.entity._type_ == EntityType.WORKFLOW)
            {
                entityId = data.entity.workflowId;
            }
            else if (data.entity._type_ == EntityType.CLIENT_GROUP)
            {
                entityId = data.entity.clientGroupId;
            }
            List<int> smartFolders = appFolderContext.AppSFGetSmartFolderForEntity(userId, entityFolderType, entityId);
            updateFolders(smartFolders);
            _debug.LogFunction(3, "updateSmartFolder", 0, "Updated smart folder for entityId {0}", entityId);
            return 0;
        }


        /// <summary>
        /// Decodes a folder request, runs the requested operation and encodes the reply into
        /// OutputXml.
        /// </summary>
        public int ManageFolder(int userId, int localeId, string inXml)
        {
            AppMsg.PerformSmartFolderReq req = new AppMsg.PerformSmartFolderReq();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, req);
            EntityType entityType = req.folderDetail.folder.folderType;
            AppMsg.SmartFolderOperationType operationType = req.operationType;
            if (operationType == AppMsg.SmartFolderOperationType.Create)
            {
                // Creation is limited to five entity types. Any other type returns -1 before
                // anything runs and leaves OutputXml unchanged.
                if (entityType != EntityType.SUBCLIENT
                    && entityType != EntityType.MusageMsgContentTypeEmail
                    && entityType != EntityType.EvMessageContentTypeEmail
                    && entityType != EntityType.WORKFLOW
                    && entityType != EntityType.CLIENT_GROUP)
                {
                    return -1;
                }
            }
            // The folder info from the request is the working copy that each operation reads and
            // fills.
            AppFolder<EntityType> folder = new AppFolder<EntityType>(entityType, userId, localeId, req.folderDetail, appFolderContext);
            string previewItems = "";
            switch (operationType)
            {
                case AppMsg.SmartFolderOperationType.Fetch:
                    folder.fetchFolder();
                    break;
                case AppMsg.SmartFolderOperationType.Create:
                    folder.createFolder();
                    break;
                case AppMsg.SmartFolderOperationType.Update:
                    folder.updateFolder();
                    break;
                case AppMsg.SmartFolderOperationType.Delete:
                    folder.deleteFolder();
                    break;
                case AppMsg.SmartFolderOperationType.Preview:
                    previewItems = folder.previewFolder();
                    break;
                default:
                    break;
            }

            req.folderDetail.folder.smartFolderId = folder.folderId;
            // Choosing the reply: any failure, and every delete or update, gets a generic response
            // carrying retVal and the collected messages. A successful preview returns the raw
            // preview text, while fetch and a successful create echo the folder details with the
            // final id.
            if ((folder.retVal > 0) || (operationType == AppMsg.SmartFolderOperationType.Delete) || (operationType == AppMsg.SmartFolderOperationType.Update))
            {
                AppMsg.GenericResp response = new AppMsg.GenericResp();
                response.errorCode = folder.retVal;
                response.errorMessage = folder.errorString.ToString();
                OutputXml = XmlManagedMsg.XMLEncoder.encode(response);
            }
            else if (operationType == AppMsg.SmartFolderOperationType.Preview)
            {
                OutputXml = previewItems;
            }
            else
            {
                AppMsg.PerformSmartFolderResp response = new AppMsg.PerformSmartFolderResp();
                response.folderDetail = req.folderDetail;
                response.folderDetail.folder.smartFolderId = folder.folderId;
                OutputXml = XmlManagedMsg.XMLEncoder.encode(response);
            }
            return 0;
        }

        public int GetSmartFolderPropReq(int userId, int localeId, string inXml)
        {
            AppMsg.SmartFolderPropListReq req = new AppMsg.SmartFolderPropListReq();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, req);
            // propID 0 asks for the whole property list for the entity type; a request without a
            // folder uses the default EntityType value.
            EntityType entityType = req.folder != null ? req.folder.folderType : default(EntityType);
            OutputXml = appFolderContext.AppSmartFolderGetPropertyDetails(userId, localeId, (int)entityType, 0);
            return 0;
        }

        public int GetSmartFolderEnumValueReq(int userId, int localeId, string inXml)
        {
            AppMsg.SmartFolderGetEnumValuesReq req = new AppMsg.SmartFolderGetEnumValuesReq();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, req);
            EntityType entityType = req.folder.folderType;
            string comboName = req.enumName;
            OutputXml = appFolderContext.AppSmartFolderGetEnumValues(userId, localeId, (int)entityType, comboName);
            return 0;
        }

        /// <summary>
        /// Rewrites a UTF-8 encoding declaration to UTF-16 before handing the XML string to the
        /// database context; only that exact attribute spelling is replaced.
        /// </summary>
        public int GetSmartFolderAssociations(string inputXml)
        {
            inputXml = inputXml.Replace("encoding=\"UTF-8\"", "encoding=\"UTF-16\"");
            OutputXml = appFolderContext.GetSmartFolderAssociations(inputXml);
            return 0;
        }

        /// <summary>
        /// Returns a fixed catalogue of filters and the property type each one applies to; the
        /// request XML is not read.
        /// </summary>
        public int GetSmartFolderFilterReq(int userId, int localeId, string inXml)
        {
            List<AppMsg.SmartFolderFilter> filters = new List<AppMsg.SmartFolderFilter>();
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.True, label = AppMsg.SmartFolderFilterLabel.True, type = AppMsg.SmartFolderPropType.Bool });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.False, label = AppMsg.SmartFolderFilterLabel.False, type = AppMsg.SmartFolderPropType.Bool });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.Contains, label = AppMsg.SmartFolderFilterLabel.Contains, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.DoesNotContain, label = AppMsg.SmartFolderFilterLabel.DoesNotContain, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.Is, label = AppMsg.SmartFolderFilterLabel.Is, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.IsNot, label = AppMsg.SmartFolderFilterLabel.IsNot, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.StartsWith, label = AppMsg.SmartFolderFilterLabel.StartsWith, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.EndsWith, label = AppMsg.SmartFolderFilterLabel.EndsWith, type = AppMsg.SmartFolderPropType.String });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.EqualTo, label = AppMsg.SmartFolderFilterLabel.EqualTo, type = AppMsg.SmartFolderPropType.Enum });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.NotEqualTo, label = AppMsg.SmartFolderFilterLabel.NotEqualTo, type = AppMsg.SmartFolderPropType.Enum });
            // EqualTo and NotEqualTo appear twice, once for Enum and once for Integer properties,
            // so the same filter id maps to more than one type.
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.EqualTo, label = AppMsg.SmartFolderFilterLabel.EqualTo, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.NotEqualTo, label = AppMsg.SmartFolderFilterLabel.NotEqualTo, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.GreaterThan, label = AppMsg.SmartFolderFilterLabel.GreaterThan, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.LessThan, label = AppMsg.SmartFolderFilterLabel.LessThan, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.GreaterThanOrEqualTo, label = AppMsg.SmartFolderFilterLabel.GreaterThanOrEqualTo, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.LessThanOrEqualTo, label = AppMsg.SmartFolderFilterLabel.LessThanOrEqualTo, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.Between, label = AppMsg.SmartFolderFilterLabel.Between, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.NotBetween, label = AppMsg.SmartFolderFilterLabel.NotBetween, type = AppMsg.SmartFolderPropType.Integer });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.AnyInSelection, label = AppMsg.SmartFolderFilterLabel.AnyInSelection, type = AppMsg.SmartFolderPropType.Text });
            filters.Add(new AppMsg.SmartFolderFilter() { filterID = (int)AppMsg.SmartFolderFilterLabel.NotInSelection, label = AppMsg.SmartFolderFilterLabel.NotInSelection, type = AppMsg.SmartFolderPropType.Text });

            AppMsg.SmartFolderFiltersResp response = new AppMsg.SmartFolderFiltersResp();
            response.filters = filters;

            OutputXml = XMLEncoder.encode(response);
            return 0;
        }
        public int GetSmartFoldersReq(int userId, int localeId, string inXml)
        {
            AppMsg.SmartFoldersReq req = new AppMsg.SmartFoldersReq();
            XmlManagedMsg.XMLDecoder.ReadXml(inXml, req);
            int folderType = req.folderType;
            string xmlResult = "";
            // The result XML comes back through the ref argument and is passed on unchanged.
            appFolderContext.AppGetSmartFoldersForUser(userId, folderType, 1, ref xmlResult);
            OutputXml = xmlResult;
            return 0;
        }

        /// <summary>
        /// Routes a message by its type tag, and each handler writes OutputXml. An exception
        /// anywhere yields a generic error reply with code 1 instead of propagating, and the method
        /// always returns 0.
        /// </summary>
        public int handleFolderOperations(int messageType, int userId, int localeId, string inXml)
        {
            try
            {
                AppMsg.TagType tagType = (AppMsg.TagType)messageType;
                _debug.LogFunction(3, "handleFolderOperations", 0, "Recevied messageType {0} InputXml {1}", tagType, inXml);
                switch (tagType)
                {
                    //PerformFolderOperations
                    case AppMsg.TagType.AppSmarFolderPerformOperationsRequest:
                        ManageFolder(userId, localeId, inXml);
                        break;
                    //GetSmartFilters
                    case AppMsg.TagType.AppSmarFolderGetFilterRequest:
                        GetSmartFolderFilterReq(userId, localeId, inXml);
                        break;
                    //GetOptions
                    case AppMsg.TagType.AppSmarFolderGetPropertiesRequest:
                        GetSmartFolderPropReq(userId, localeId, inXml);
                        break;
                    //GetEnumValues
                    case AppMsg.TagType.AppSmarFolderGetEnumValuesRequest:
                        GetSmartFolderEnumValueReq(userId, localeId, inXml);
                        break;
                    //GetPopulatedFolders
                    case AppMsg.TagType.AppSmarFolderGetFoldersRequest:
                        GetSmartFoldersReq(userId, localeId, inXml);
                        break;
                    // populateFolders/GetSmartFolderAssociations
                    case AppMsg.TagType.AppSmarFolderGetSmartFolderAssociation:
                        GetSmartFolderAssociations(inXml);
                        break;
                    // A manual-folder update also refreshes the smart folders tied to the same
                    // entity, and the reply is an empty string.
                    case AppMsg.TagType.AppUpdateManualFolder:
                        updateManualFolder(userId, localeId, inXml);
                        updateSmartFolder(userId, localeId, inXml);
                        OutputXml = "";
                        break;
                }
            }
            catch (Exception e)
            {
                AppMsg.GenericResp confirm = new AppMsg.GenericResp();
                confirm.errorCode = 1;
                confirm.errorMessage = "Operation failed.";
                OutputXml = XmlManagedMsg.XMLEncoder.encode(confirm);
                _debug.LogFunction("handleFolderOperations", 0, "Operation failed. Exception [{0}] stack trace \n{1}", e.GetType(), e.StackTrace);
            }
            _debug.LogFunction(3, "handleFolderOperations", 0, "End oupXml {0}", OutputXml);
            return 0;
        }
    }
}
