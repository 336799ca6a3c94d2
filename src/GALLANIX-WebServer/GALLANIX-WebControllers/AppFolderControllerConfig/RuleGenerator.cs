/*
 * Turns a tree of smart-folder rule groups into SQL SELECT text for one entity type, and also
 * holds a Unix-time helper, a lazily created shared logger and a folder flag enum. generateRule
 * writes a per-type table prefix that opens a parenthesis, then CreateRuleQuery walks the tree
 * recursively. Leaf groups look up property details through the database context and render a
 * function call on the id column, with a comparison suffix from one of two operator builders.
 * Inner groups join their children with AND or OR. Only the depth-0 call closes the prefix's
 * parenthesis. The entity type given to the constructor fixes the table, the id column and the
 * property lookup for every call.
 */
using AppMsg;
using CvEntitiesMsg;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;


namespace AppFolderConfigN
{

    public class RuleGenerator
    {
        /// <summary>
        /// Maps each entity type to its id column: "WorkflowId" for WORKFLOW and "id" for the other
        /// four. A type missing from the table gives null, which AppendFormat writes as empty text.
        /// </summary>
        Hashtable idColumns;
        GALLANIX.WebServer.Services.IAppFolderConfigDbContext appFolderContext;
        private EntityType type;

        public RuleGenerator(EntityType inType, GALLANIX.WebServer.Services.IAppFolderConfigDbContext appFolderContext )
        {
            this.appFolderContext = appFolderContext;
            idColumns = new Hashtable();
            idColumns[EntityType.APP_CLIENT] = "id";
            idColumns[EntityType.APPLICATION] = "id";
            idColumns[EntityType.APP_GROUPS] = "id";
            idColumns[EntityType.WORKFLOW] = "WorkflowId";
            idColumns[EntityType.APP_CLIENT_GROUP] = "id";
            this.type = inType;

        }

        /// <summary>
        /// The prefix selects the id column and the type's integer value as a second column,
        /// filters one row out by id, and ends with "( ". CreateRuleQuery at depth 0 supplies the
        /// matching " )". A type outside the switch gets no prefix, but the " )" is still appended.
        /// </summary>
        public string generateRule(int userId, int localeId, SmartFolderRuleGroup group)
        {

            StringBuilder sb = new StringBuilder();

            switch (this.type)
            {
                case EntityType.APP_CLIENT   :  sb.AppendFormat("select {0}, {1} from app_client with(nolock) where (id != 1) and ( ", idColumns[type], (int)type);
                                                break;
                case EntityType.APPLICATION  :  sb.AppendFormat("select {0}, {1} from App_Application with(nolock) where (id != 1) and ( ", idColumns[type], (int)type);
                                                break;
                case EntityType.APP_GROUPS:     sb.AppendFormat("select {0}, {1} from app_client with(nolock) where (id != 1) and ( ", idColumns[type], (int)type); 
                                                break;
                case EntityType.APP_CLIENT_GROUP:
                    sb.AppendFormat("select {0}, {1} from app_clientgroup with(nolock) where (id > 0) and ( ", idColumns[type], (int)type);
                    break;
                case EntityType.WORKFLOW:
                    sb.AppendFormat("select {0}, {1} from WF_Definition with(nolock) where (WorkflowId != 0) and ( ", idColumns[type], (int)type);
                    break;
            }

            return sb.Append(CreateRuleQuery(userId, localeId, group, 0)).ToString();
        }

        /// <summary>
        /// A null group returns "" before the depth check, so a null root adds no closing " )"
        /// after the prefix.
        /// </summary>
        public string CreateRuleQuery(int userId, int localeId, SmartFolderRuleGroup group, int depth = 0)
        {
            StringBuilder sb = new StringBuilder();

            if (group == null)
                return "";

            // A group with null rules is a leaf: propID names the property, and filterID, value
            // and secValue describe the test.
            if (group.rules == null)
            {
                SmartFolderProperty propDetails = new SmartFolderProperty();
                // Each leaf makes its own context call, passing the entity type as an int, and
                // decodes the XML reply into propDetails.
                XmlManagedMsg.XMLDecoder.ReadXml(appFolderContext.AppSmartFolderGetPropertyDetails(userId, localeId, (int)this.type, group.propID), propDetails);

                // For a complex property, the function receives the id plus the operator and
                // value, and a result of 1 means a match. For example, NUMBER_EQUALS with value 5
                // gives " (f(id,  '=', '5' ) = 1) ".
                if (propDetails.isComplex)
                {
                    string comparisonOp = getComparisonOpForMultiValueSQL(group);
                    sb.AppendFormat(" ({0}({1}, {2}) = 1) ", propDetails.funcName, idColumns[type], comparisonOp);
                }
                else
                {

                    // For a simple property, the function result is compared directly. For
                    // example, CONTAINS with value ab gives " (f(id) LIKE '%ab%' ESCAPE('\')) ".
                    string comparisonOp = getComparisonOpForSQL(group);
                    sb.AppendFormat(" ({0}({1}) {2}) ", propDetails.funcName, idColumns[type], comparisonOp);
                }
            }
            else
            {
                List<SmartFolderRuleWraper> ruleSet = group.rules;
                SmartFolderOperation op = group.op;

                string opString = getOpString(op);

                // The flag puts the operator between children and never before the first one. An
                // empty rules list renders as "( ) ".
                bool appendAndString = false;
                sb.Append("( ");

                foreach (SmartFolderRuleWraper elem in ruleSet)
                {
                    SmartFolderRuleGroup childRule = elem.rule;

                    if (appendAndString)
                        sb.Append(opString);

                    // Passing depth + 1 keeps nested calls from appending the root's closing
                    // parenthesis.
                    sb.Append(CreateRuleQuery(userId, localeId, childRule, depth + 1));

                    appendAndString = true;
                }

                sb.Append(") ");
            }

            if (depth == 0)
                sb.Append(" )");

            return sb.ToString();
        }

        /// <summary>
        /// Any operation other than AND or OR gives a single space, so the children would be joined
        /// by whitespace alone.
        /// </summary>
        public string getOpString(SmartFolderOperation op)
        {
            switch (op)
            {
                case SmartFolderOperation.OP_AND: return " AND ";
                case SmartFolderOperation.OP_OR: return " OR ";
            }

            return " ";
        }

        /// <summary>
        /// Doubles every single quote so the value stays inside a SQL string literal, e.g. O'Neil
        /// becomes O''Neil. A null input throws NullReferenceException at the foreach.
        /// </summary>
        public string encodeQuoteInSql(string input_str)
        {

            StringBuilder output_str = new StringBuilder();

            foreach (char chr in input_str)
            {
                output_str.Append(chr);
                if (chr == '\'')
                    output_str.Append(chr);
            }
            return output_str.ToString();

        }

        /// <summary>
        /// Returns the trimmed text itself when it parses as an invariant-culture float, and
        /// otherwise the literal NULL. For example, " 12.5 " gives "12.5", while "1,5" gives NULL
        /// because thousands separators are not allowed.
        /// </summary>
        private static string toSqlNumber(string value)
        {
            double parsed;
            if (value != null && double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return value.Trim();
            return "NULL";
        }

        public string getComparisonOpForSQL(SmartFolderRuleGroup rule)
        {
            StringBuilder sb = new StringBuilder();

            // filterID is cast straight to the label enum. A label not in the switch leaves the
            // suffix empty, so the leaf becomes a bare "f(id)".
            SCGFilterLabel label = (SCGFilterLabel)rule.filterID;

            // any encoding that needs to be done only for string attributes
            string strValue = encodeQuoteInSql(rule.value);

            switch (label)
            {
                // The boolean tests ignore the rule's value.
                case SCGFilterLabel.IS_TRUE: sb.Append(" = 1  "); break;
                case SCGFilterLabel.IS_FALSE: sb.Append(" = 0  "); break;

                // The ESCAPE clause makes backslash the LIKE escape character, so a backslash in
                // the value escapes the character after it.
                case SCGFilterLabel.CONTAINS: sb.AppendFormat(" LIKE '%{0}%' ESCAPE('\\')", strValue); break;
                case SCGFilterLabel.DOES_NOT_CONTAIN: sb.AppendFormat(" NOT LIKE '%{0}%' ESCAPE('\\')", strValue); break;
                case SCGFilterLabel.STRING_EQUALS: sb.AppendFormat(" = '{0}' ", strValue); break;
                case SCGFilterLabel.STRING_DOES_NOT_EQUALS: sb.AppendFormat(" != '{0}' ", strValue); break;

                case SCGFilterLabel.CASE_SENSITIVE_STARTING_WITH: sb.AppendFormat(" LIKE '{0}%' ESCAPE('\\') ", strValue); break;
                case SCGFilterLabel.CASE_SENSITIVE_ENDING_WITH: sb.AppendFormat(" LIKE '%{0}' ESCAPE('\\') ", strValue); break;


                //comparison related expressions
                case SCGFilterLabel.NUMBER_EQUALS: sb.AppendFormat(" = {0} ", toSqlNumber(strValue)); break;
                // Timestamp values go through the same numeric check as numbers, so they must
                // arrive as numeric text.
                case SCGFilterLabel.TIMESTAMP_EQUALS: sb.AppendFormat(" = {0} ", toSqlNumber(strValue)); break;

                case SCGFilterLabel.NUMBER_DOES_NOT_EQUALS: sb.AppendFormat(" != {0} ", toSqlNumber(strValue)); break;
                case SCGFilterLabel.TIMESTAMP_DOES_NOT_EQUALS: sb.AppendFormat(" != {0} ", toSqlNumber(strValue)); break;

                case SCGFilterLabel.GREATER_THAN: sb.AppendFormat(" > {0} ", toSqlNumber(strValue)); break;
                case SCGFilterLabel.LESS_THAN: sb.AppendFormat(" < {0} ", toSqlNumber(strValue)); break;
                case SCGFilterLabel.GREATER_THAN_OR_EQUALS: sb.AppendFormat(" >= {0} ", toSqlNumber(strValue)); break;
                case SCGFilterLabel.LESS_THAN_OR_EQUALS: sb.AppendFormat(" <= {0} ", toSqlNumber(strValue)); break;


                // secValue skips quote encoding but still passes through toSqlNumber. Either bound
                // that fails to parse becomes NULL.
                case SCGFilterLabel.BETWEEN_OPERATOR: sb.AppendFormat(" BETWEEN {0} and {1} ", toSqlNumber(strValue), toSqlNumber(rule.secValue)); break;
                case SCGFilterLabel.NOT_BETWEEN_OPERATOR: sb.AppendFormat(" NOT BETWEEN {0} and {1} ", toSqlNumber(strValue), toSqlNumber(rule.secValue)); break;

                default: break;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Renders two quoted string arguments, an operator token and the value, for the property
        /// function. Values are always quoted and never checked as numbers. IS_TRUE and IS_FALSE
        /// still pass the value, and any other label gives an empty suffix.
        /// </summary>
        public string getComparisonOpForMultiValueSQL(SmartFolderRuleGroup rule)
        {
            StringBuilder sb = new StringBuilder();

            SCGFilterLabel label = (SCGFilterLabel)rule.filterID;

            // any encoding that needs to be done only for string attributes
            string strValue = encodeQuoteInSql(rule.value);

            switch (label)
            {

                //comparison related expressions
                case SCGFilterLabel.NUMBER_EQUALS: sb.AppendFormat(" '=', '{0}' ", strValue); break;
                case SCGFilterLabel.TIMESTAMP_EQUALS: sb.AppendFormat(" '=', '{0}' ", strValue); break;

                case SCGFilterLabel.NUMBER_DOES_NOT_EQUALS: sb.AppendFormat(" '!=', '{0}' ", strValue); break;
                case SCGFilterLabel.TIMESTAMP_DOES_NOT_EQUALS: sb.AppendFormat(" '!=', '{0}' ", strValue); break;

                case SCGFilterLabel.GREATER_THAN: sb.AppendFormat(" '>', '{0}' ", strValue); break;
                case SCGFilterLabel.LESS_THAN: sb.AppendFormat(" '<', '{0}' ", strValue); break;
                case SCGFilterLabel.GREATER_THAN_OR_EQUALS: sb.AppendFormat(" '>=', '{0}' ", strValue); break;
                case SCGFilterLabel.LESS_THAN_OR_EQUALS: sb.AppendFormat(" '<=', '{0}' ", strValue); break;

                case SCGFilterLabel.IS_TRUE: sb.AppendFormat(" 'true', '{0}' ", strValue); break;
                case SCGFilterLabel.IS_FALSE: sb.AppendFormat(" 'false', '{0}' ", strValue); break;

                case SCGFilterLabel.STRING_EQUALS: sb.AppendFormat(" '=', '{0}' ", strValue); break;
                case SCGFilterLabel.STRING_DOES_NOT_EQUALS: sb.AppendFormat(" '!=', '{0}' ", strValue); break;

                case SCGFilterLabel.CONTAINS: sb.AppendFormat(" 'LIKE', '{0}' ", strValue); break;
                case SCGFilterLabel.DOES_NOT_CONTAIN: sb.AppendFormat(" 'N_LIKE', '{0}' ", strValue); break;
                
                case SCGFilterLabel.CASE_SENSITIVE_STARTING_WITH: sb.AppendFormat(" 'S_WITH', '{0}' ", strValue); break;
                case SCGFilterLabel.CASE_SENSITIVE_ENDING_WITH: sb.AppendFormat(" 'E_WITH', '{0}' ", strValue); break;


                default: break;
            }

            return sb.ToString();
        }
    }

    public static class Util
    {
        /// <summary>
        /// Returns seconds since 1970-01-01 as a double with any fraction kept. The subtraction
        /// compares ticks and ignores DateTime.Kind. For example, 1970-01-02 00:00 gives 86400.
        /// </summary>
        public static double GetUnixTime(DateTime date) { 
            DateTime epoch = new DateTime(1970, 1, 1);
            return (date - epoch).TotalSeconds;
         }
    }

    public static class Singleton
    {
        /// <summary>
        /// Double-checked locking creates the logger once. volatile makes the field read outside
        /// the lock see the latest assignment.
        /// </summary>
        private static volatile ManagedLogging.ManagedLoggerDynamic _logger;
        private static readonly object syncLog = new object();
        public static ManagedLogging.ManagedLoggerDynamic Logger
        {
            get
            {
                if (_logger == null)
                {
                    lock (syncLog)
                    {
                        if (_logger == null)
                        {
                            ManagedLogging.ManagedLoggerDynamic logger = new ManagedLogging.ManagedLoggerDynamic()
                            {
                                Focus = EvExternalCppSharp.CVPI_FocusCppSharp.getFocus()
                            };
                            _logger = logger;
                            // Initializes the logger under the name "Folders" with both levels set
                            // to -1 and the process id included in log lines.
                            _logger.Initialize("Folders", log_debug_level: -1, msg_log_level: -1, log_with_pid: true);
                        }

                    }
                }
                return _logger;
            }

        }
    }
    /// <summary>
    /// Integer values for folder flags, 1 for automatic and 2 for child.
    /// </summary>
    public enum FolderFlagType
    {
        AUTOMATIC_FOLDER = 1,
        CHILD_FOLDER = 2

    };
}
