/*
 * Plain message types, carried as public fields, that the smart-folder service decodes from XML
 * and encodes to XML as they pass between the database layer and callers. A folder is described by
 * SmartFolderEntityInfo, whose filter is a tree: a SmartFolderRuleGroup holds the leaf fields it
 * inherits from SmartFolderRule, plus an AND/OR operator and child groups reached through
 * SmartFolderRuleWraper. Request and response classes wrap lists of folders, properties, enum
 * values, filters and folder-entity associations. The audit types nest argument lists inside
 * message containers.
 */
using System.Collections.Generic;
using CvEntitiesMsg;

namespace AppMsg
{
    public enum TagType
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value matches no member.
        /// </summary>
        AppSmarFolderPerformOperationsRequest = 1,
        AppSmarFolderGetFilterRequest,
        AppSmarFolderGetPropertiesRequest,
        AppSmarFolderGetEnumValuesRequest,
        AppSmarFolderGetFoldersRequest,
        AppSmarFolderGetSmartFolderAssociation,
        AppUpdateManualFolder
    }

    /// <summary>
    /// These members are numbered from 0, so Fetch is the value of an unset field.
    /// </summary>
    public enum SmartFolderOperationType { Fetch, Create, Update, Delete, Preview }

    public enum SmartFolderOperation { OP_AND, OP_OR }

    /// <summary>
    /// The database layer casts the prop_type column straight to this enum, so stored values must
    /// be 1 to 5.
    /// </summary>
    public enum SmartFolderPropType { Bool = 1, String, Enum, Integer, Text }

    public enum SmartFolderFilterLabel
    {
        True = 1, False, Contains, DoesNotContain, Is, IsNot, StartsWith, EndsWith, EqualTo, NotEqualTo,
        AnyInSelection, NotInSelection, GreaterThan, LessThan, GreaterThanOrEqualTo, LessThanOrEqualTo, Between, NotBetween
    }

    /// <summary>
    /// Both label enums have 18 members numbered from 1, but 11 and 12 mean AnyInSelection and
    /// NotInSelection in one and TIMESTAMP_EQUALS and TIMESTAMP_DOES_NOT_EQUALS in the other, so an
    /// integer cast between them changes the test.
    /// </summary>
    public enum SCGFilterLabel
    {
        IS_TRUE = 1, IS_FALSE, CONTAINS, DOES_NOT_CONTAIN, STRING_EQUALS, STRING_DOES_NOT_EQUALS,
        CASE_SENSITIVE_STARTING_WITH, CASE_SENSITIVE_ENDING_WITH, NUMBER_EQUALS, NUMBER_DOES_NOT_EQUALS,
        TIMESTAMP_EQUALS, TIMESTAMP_DOES_NOT_EQUALS, GREATER_THAN, LESS_THAN, GREATER_THAN_OR_EQUALS,
        LESS_THAN_OR_EQUALS, BETWEEN_OPERATOR, NOT_BETWEEN_OPERATOR
    }

    /// <summary>
    /// smartFolderId is the smart_folder row id; when folders are listed for a user, the database
    /// layer overwrites it with the row id.
    /// </summary>
    public class SmartFolderEntity
    {
        public int smartFolderId;
        public string smartFolderName;
        public EntityType folderType;
    }

    public class SmartFolderSecurityAssociation
    {
        public int userId;
        public int roleId;
    }

    public class SmartFolderSecurity
    {
        public List<SmartFolderSecurityAssociation> associations;
    }

    /// <summary>
    /// parentEntity supplies the parent_id column on create and update, with 0 used when it is
    /// absent; folder must come out of the stored XML non-null, because listing folders writes into
    /// it.
    /// </summary>
    public class SmartFolderEntityInfo
    {
        public SmartFolderEntity folder;
        public SmartFolderEntity parentEntity;
        public bool isAutomatic;
        public string description;
        public SmartFolderRuleGroup folderRule;
        public SmartFolderSecurity folderSecurity;
    }

    public class SmartFolderRule
    {
        public int propID;
        public SmartFolderPropType propType;
        public int filterID;
        public string value;
        public string secValue;
    }

    /// <summary>
    /// One node type carries both leaf condition fields (propID, filterID, value, secValue) and
    /// group fields; nesting continues through rules, where each wrapper holds another group.
    /// </summary>
    public class SmartFolderRuleGroup : SmartFolderRule
    {
        public SmartFolderOperation op;
        public List<SmartFolderRuleWraper> rules;
        public int ruleIndex;
        public string ruleStringGenerated;
    }

    public class SmartFolderRuleWraper
    {
        public SmartFolderRuleGroup rule;
    }

    /// <summary>
    /// enumName is read with an as-cast, so it may be null; AppSmartFolderGetEnumValues uses it as
    /// the key into sf_enum_value.
    /// </summary>
    public class SmartFolderProperty
    {
        public int propID;
        public SmartFolderPropType propType;
        public string label;
        public string funcName;
        public bool isComplex;
        public string enumName;
    }

    public class SmartFolderFilter
    {
        public int filterID;
        public SmartFolderFilterLabel label;
        public SmartFolderPropType type;
    }

    public class SmartFolderFiltersResp
    {
        public List<SmartFolderFilter> filters;
    }

    public class PerformSmartFolderReq
    {
        public SmartFolderOperationType operationType;
        public SmartFolderEntityInfo folderDetail;
    }

    public class PerformSmartFolderResp
    {
        public SmartFolderEntityInfo folderDetail;
    }

    public class GenericResp
    {
        public int errorCode;
        public string errorMessage;
    }

    public class SmartFolderPropListResp
    {
        public List<SmartFolderProperty> properties;
    }

    public class SmartFolderEnumValue
    {
        public int value;
        public string name;
    }

    public class SmartFolderEnumValuesResp
    {
        public List<SmartFolderEnumValue> values;
    }

    public class SmartFoldersResp
    {
        public List<SmartFolderEntityInfo> folders;
    }

    /// <summary>
    /// entityType is cast from the stored integer with no range check.
    /// </summary>
    public class SmartFolderAssociation
    {
        public int smartFolderId;
        public int entityId;
        public EntityType entityType;
    }

    public class SmartFolderAssociationsResp
    {
        public List<SmartFolderAssociation> associations;
    }

    public class SmartFolderPropListReq
    {
        public SmartFolderEntity folder;
    }

    public class SmartFolderGetEnumValuesReq
    {
        public SmartFolderEntity folder;
        public string enumName;
    }

    public class SmartFoldersReq
    {
        public int folderType;
    }

    public class UpdatedEntity
    {
        public EntityType _type_;
        public int workflowId;
        public int clientGroupId;
    }

    public class UpdateFolderEntity
    {
        public UpdatedEntity entity;
    }

    public class AuditEvMessageContainerListXML
    {
        public List<AuditEvMessageContainerXML> guiParam;
    }

    public class AuditEvMessageContainerXML
    {
        public int nMessageID;
        public int msgType;
        public EvMessageEntitiesXML msgEntities;
        public List<AuditArgumentInfoXML> ai;
    }

    public class EvMessageEntitiesXML
    {
    }

    public class AuditArgumentInfoXML
    {
        public string stringArg;
        public int type;
        public ulong size;
    }
}

namespace ApiMsg
{
    public class SetAuditRequest
    {
        public int operationId;
        public int userId;
        public string oldXml;
        public string newXml;
        public AppMsg.AuditEvMessageContainerListXML auditXml;
    }
}
