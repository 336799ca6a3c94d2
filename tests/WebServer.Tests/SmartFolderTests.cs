/*
 * Drives AppManageFolder end to end. Each helper builds request XML by string concatenation and
 * hands it, with a message tag and user id, to a fresh AppManageFolder over the fixture's context.
 * The test then decodes the answer or reads the tables directly. All tests in the class share one
 * DatabaseFixture, so data persists between them: tests pick unique folder names and user ids,
 * count audits relative to a start, and remove in finally blocks any workflow rows they add, since
 * the filter cases expect only the three seeded workflows. User 5 acts as an ordinary owner and
 * user 1 as the administrator.
 */
using System.Collections.Generic;
using System.Linq;
using AppFolderConfigN;
using AppMsg;
using XmlManagedMsg;
using Xunit;

namespace WebServer.Tests
{
    public class SmartFolderTests : IClassFixture<DatabaseFixture>
    {
        private readonly DatabaseFixture db;

        public SmartFolderTests(DatabaseFixture db)
        {
            this.db = db;
        }

        /// <summary>
        /// Each call uses a new AppManageFolder, so OutputXml reflects only this request; it can be
        /// null, as the refused entity type test expects.
        /// </summary>
        private string Send(TagType tag, int userId, string xml)
        {
            AppManageFolder manager = new AppManageFolder(db.Context);
            manager.handleFolderOperations((int)tag, userId, 0, xml);
            return manager.OutputXml;
        }

        /// <summary>
        /// Operation names the action and folder is the inner XML of the folder element. Rest goes
        /// inside folderDetail after folder, which is where rules, the automatic flag and the
        /// parent go. Nothing is escaped, so callers pass ready XML.
        /// </summary>
        private string Folder(string operation, int userId, string folder, string rest = "")
        {
            return Send(TagType.AppSmarFolderPerformOperationsRequest, userId, "<PerformSmartFolderReq><operationType>" + operation
                + "</operationType><folderDetail><folder>" + folder + "</folder>" + rest + "</folderDetail></PerformSmartFolderReq>");
        }

        /// <summary>
        /// Passing a rule adds isAutomatic and folderRule and makes the folder automatic; with rule
        /// null it is manual. The id is taken from the create answer's
        /// folderDetail.folder.smartFolderId.
        /// </summary>
        private int Create(int userId, string name, string type, string rule = null, string rest = "")
        {
            string automatic = rule == null ? "" : "<isAutomatic>true</isAutomatic><folderRule>" + rule + "</folderRule>";
            string answer = Folder("Create", userId, "<smartFolderName>" + name + "</smartFolderName><folderType>" + type + "</folderType>", automatic + rest);
            return Decode<PerformSmartFolderResp>(answer).folderDetail.folder.smartFolderId;
        }

        /// <summary>
        /// secValue is added only when given, for filters taking a second bound: Leaf(5, "Integer",
        /// 17, "2", "5") is stored as "between 2 and 5".
        /// </summary>
        private static string Leaf(int propID, string propType, int filterID, string value, string secValue = null)
        {
            return "<propID>" + propID + "</propID><propType>" + propType + "</propType><filterID>" + filterID + "</filterID><value>" + value + "</value>"
                + (secValue == null ? "" : "<secValue>" + secValue + "</secValue>");
        }

        /// <summary>
        /// Writes the operator, then one rules element per argument, so the result of a Group can
        /// itself be passed in as a rule to nest groups.
        /// </summary>
        private static string Group(string op, params string[] rules)
        {
            return "<op>" + op + "</op>" + string.Concat(rules.Select(rule => "<rules><rule>" + rule + "</rule></rules>"));
        }

        private static T Decode<T>(string xml) where T : new()
        {
            T message = new T();
            XMLDecoder.ReadXml(xml, message);
            return message;
        }

        /// <summary>
        /// Reads any answer as GenericResp, whatever its own message type, to check errorCode and
        /// errorMessage.
        /// </summary>
        private static GenericResp Generic(string xml)
        {
            return Decode<GenericResp>(xml);
        }

        /// <summary>
        /// An answer without associations gives an empty list. An empty result and an answer
        /// lacking the element therefore look alike to callers. The ids are sorted so they compare
        /// with ordered expectations.
        /// </summary>
        private static List<int> EntityIds(string xml)
        {
            return (Decode<SmartFolderAssociationsResp>(xml).associations ?? new List<SmartFolderAssociation>()).Select(a => a.entityId).OrderBy(id => id).ToList();
        }

        /// <summary>
        /// Previews a rule for a folder type without creating a folder, so no name is sent.
        /// </summary>
        private List<int> Preview(string type, string rule)
        {
            return EntityIds(Folder("Preview", 5, "<folderType>" + type + "</folderType>", "<folderRule>" + rule + "</folderRule>"));
        }

        /// <summary>
        /// Reads membership straight from the table rather than through the handler, sorted by Ids.
        /// </summary>
        private List<int> Members(int folderId)
        {
            return db.Ids("select entity_id from smart_folder_assoc where folder_id = " + folderId);
        }

        [Fact]
        public void Create_stores_manual_and_automatic_folders_with_creator_members_and_audit()
        {
            // The shared database already holds audits from other tests, so only the increase is
            // checked.
            int audits = db.Ids("select id from audit").Count;
            int manual = Create(5, "Manual", "CLIENT_GROUP");
            // The rule picks the seeded workflows 1 'Backup daily' and 2 'Backup weekly'; the
            // manual folder gets no members.
            int automatic = Create(5, "Backups", "WORKFLOW", Leaf(7, "String", 3, "Backup"));

            // Ids sorts by id, so this also checks that the folder created first got the lower id.
            Assert.Equal(new[] { manual, automatic }, db.Ids("select id from smart_folder where name in ('Manual', 'Backups')"));
            Assert.Equal(new[] { 5, 5 }, db.Ids("select user_id from sec_creator where entity_id in (" + manual + ", " + automatic + ")"));
            Assert.Empty(Members(manual));
            Assert.Equal(new[] { 1, 2 }, Members(automatic));
            // One audit per create; then exactly one audit must carry the automatic folder's name
            // inside its new XML.
            Assert.Equal(audits + 2, db.Ids("select id from audit").Count);
            Assert.Single(db.Ids("select id from audit where audit_xml like '%<newXml>%Backups%</newXml>%'"));
        }

        [Fact]
        public void Fetch_answers_the_stored_folder_and_its_security()
        {
            int id = Create(5, "Fetched", "WORKFLOW", Leaf(7, "String", 5, "Restore"));
            // Shares the folder with user 9 so that the fetched answer carries a security
            // association to check.
            db.Execute("insert into sec_association values (0, " + id + ", 9, 3)");

            SmartFolderEntityInfo info = Decode<PerformSmartFolderResp>(Folder("Fetch", 5, "<smartFolderId>" + id + "</smartFolderId>")).folderDetail;

            Assert.Equal(id, info.folder.smartFolderId);
            Assert.Equal("Fetched", info.folder.smartFolderName);
            Assert.Equal("Restore", info.folderRule.value);
            Assert.Equal(9, info.folderSecurity.associations.Single().userId);
            // An id with no folder answers errorCode 1 instead of a folder.
            Assert.Equal(1, Generic(Folder("Fetch", 5, "<smartFolderId>999</smartFolderId>")).errorCode);
        }

        [Fact]
        public void Update_by_owner_rewrites_the_folder_and_reevaluates_its_members()
        {
            // At creation the rule selects only workflow 3 'Restore'. After the update swaps in
            // the Backup rule, members must become 1 and 2, so the folder is re-evaluated rather
            // than keeping its old members.
            int id = Create(5, "Before", "WORKFLOW", Leaf(7, "String", 5, "Restore"));

            string answer = Folder("Update", 5, "<smartFolderId>" + id + "</smartFolderId><smartFolderName>After</smartFolderName><folderType>WORKFLOW</folderType>",
                "<isAutomatic>true</isAutomatic><folderRule>" + Leaf(7, "String", 3, "Backup") + "</folderRule>");

            Assert.Equal(0, Generic(answer).errorCode);
            Assert.Equal(new[] { id }, db.Ids("select id from smart_folder where name = 'After'"));
            Assert.Equal(new[] { 1, 2 }, Members(id));
        }

        [Fact]
        public void Delete_by_owner_removes_the_folder_its_members_and_security()
        {
            int id = Create(5, "Deleted", "WORKFLOW", Leaf(7, "String", 3, "Backup"));
            // The added association lets the test see that the delete clears sec_association as
            // well as sec_creator.
            db.Execute("insert into sec_association values (0, " + id + ", 9, 3)");

            string answer = Folder("Delete", 5, "<smartFolderId>" + id + "</smartFolderId><smartFolderName>Deleted</smartFolderName><folderType>WORKFLOW</folderType>");

            Assert.Equal(0, Generic(answer).errorCode);
            Assert.Empty(db.Ids("select id from smart_folder where id = " + id));
            Assert.Empty(Members(id));
            Assert.Empty(db.Ids("select entity_id from sec_association where entity_id = " + id + " union all select entity_id from sec_creator where entity_type = 0 and entity_id = " + id));
        }

        [Fact]
        public void Preview_answers_the_entities_that_the_rule_selects()
        {
            // Of the seeded clients commserve, alpha, beta and gamma, only alpha (id 2) matches
            // filter 7 with "a"; the same filter picks 'Backup daily' with "Backup d" below.
            Assert.Equal(new[] { 2 }, Preview("APP_CLIENT", Leaf(1, "String", 7, "a")));
        }

        [Fact]
        public void Filters_are_listed()
        {
            List<SmartFolderFilter> filters = Decode<SmartFolderFiltersResp>(Send(TagType.AppSmarFolderGetFilterRequest, 5, "<SmartFolderFilterReq/>")).filters;

            Assert.Equal(20, filters.Count);
            // Besides the count, one filter is matched on both label and property type, so a list
            // of the right size with a wrong mapping fails.
            Assert.Contains(filters, f => f.label == SmartFolderFilterLabel.AnyInSelection && f.type == SmartFolderPropType.Text);
        }

        [Fact]
        public void Properties_of_a_folder_type_are_listed()
        {
            string answer = Send(TagType.AppSmarFolderGetPropertiesRequest, 5, "<SmartFolderPropListReq><folder><folderType>WORKFLOW</folderType></folder></SmartFolderPropListReq>");

            // The labels must come in this order; the generated rule strings show propID 7 as Name
            // and 8 as Enabled.
            Assert.Equal(new[] { "Name", "Enabled", "Status" }, Decode<SmartFolderPropListResp>(answer).properties.Select(p => p.label));
        }

        [Fact]
        public void Enum_values_are_listed()
        {
            string answer = Send(TagType.AppSmarFolderGetEnumValuesRequest, 5, "<SmartFolderGetEnumValuesReq><folder><folderType>WORKFLOW</folderType></folder><enumName>WorkflowStatus</enumName></SmartFolderGetEnumValuesReq>");

            Assert.Equal(new[] { "Active", "Suspended" }, Decode<SmartFolderEnumValuesResp>(answer).values.Select(v => v.name));
        }

        [Fact]
        public void A_users_folders_of_one_type_are_listed_with_their_ids()
        {
            // Users 50 and 51 appear only in this test, so folders made by other tests cannot
            // reach the list.
            int own = Create(50, "Own", "WORKFLOW");
            // Same owner but another folder type, so it must be left out.
            Create(50, "Other type", "CLIENT_GROUP");
            int shared = Create(51, "Shared", "WORKFLOW");
            // Shares user 51's folder with user 50, so it is listed through security rather than
            // ownership.
            db.Execute("insert into sec_association values (0, " + shared + ", 50, 3)");

            // Here the folder type is sent as a number rather than a name.
            string answer = Send(TagType.AppSmarFolderGetFoldersRequest, 50, "<SmartFoldersReq><folderType>5</folderType></SmartFoldersReq>");

            // own was created before shared, so the expected order follows their ids.
            Assert.Equal(new[] { own, shared }, Decode<SmartFoldersResp>(answer).folders.Select(f => f.folder.smartFolderId));
        }

        [Fact]
        public void A_folders_members_are_listed()
        {
            // Only the seeded group named Servers, group 2, matches this rule.
            int id = Create(5, "Listed", "CLIENT_GROUP", Leaf(4, "String", 5, "Servers"));

            string answer = Send(TagType.AppSmarFolderGetSmartFolderAssociation, 5, "<SmartFolderEntity><smartFolderId>" + id + "</smartFolderId></SmartFolderEntity>");

            Assert.Equal(new[] { 2 }, EntityIds(answer));
        }

        [Fact]
        public void A_vanished_entity_leaves_the_folders_and_automatic_folders_of_its_type_are_reevaluated()
        {
            // Workflow 10 exists before the automatic folder is created, so the folder starts with
            // it as a member.
            db.Execute("insert into WF_Definition values (10, 'Changed', true, 1)");
            int automatic = Create(5, "Changed workflows", "WORKFLOW", Leaf(7, "String", 5, "Changed"));
            int manual = Create(5, "Picked workflows", "WORKFLOW");
            // Workflow 10 is put into the manual folder by hand, then deleted. A new workflow 11
            // with the same name then appears, and only a re-evaluation can pick it up.
            db.Execute("insert into smart_folder_assoc values (" + manual + ", 10, 5); delete from WF_Definition where WorkflowId = 10; insert into WF_Definition values (11, 'Changed', true, 1)");
            try
            {
                // Reports workflow 10, by its id, as the entity that changed.
                string answer = Send(TagType.AppUpdateManualFolder, 5, "<UpdateFolderEntity><entity><_type_>WORKFLOW</_type_><workflowId>10</workflowId></entity></UpdateFolderEntity>");

                // This message is answered with an empty string rather than a response document.
                Assert.Equal("", answer);
                // Workflow 10 leaves the manual folder. The automatic folder of the same type now
                // holds 11 in place of 10.
                Assert.Empty(Members(manual));
                Assert.Equal(new[] { 11 }, Members(automatic));
            }
            finally
            {
                // Removing 11 restores the three seeded workflows that the filter cases rely on;
                // 10 was already deleted during setup.
                db.Execute("delete from WF_Definition where WorkflowId = 11");
            }
        }

        [Fact]
        public void Automatic_refresh_reevaluates_every_automatic_folder()
        {
            // No workflow is named Nightly when the folder is created, so it starts empty and only
            // the refresh can add workflow 12.
            int id = Create(5, "Nightly", "WORKFLOW", Leaf(7, "String", 5, "Nightly"));
            db.Execute("insert into WF_Definition values (12, 'Nightly', true, 1)");
            try
            {
                // Runs the refresh directly on the automatic folders that the context lists,
                // outside any message.
                new AppManageFolder(db.Context).updateFolders(db.Context.AppGetAutomaticFolders());

                Assert.Equal(new[] { 12 }, Members(id));
            }
            finally
            {
                // Restores the seeded workflow set for the other tests.
                db.Execute("delete from WF_Definition where WorkflowId = 12");
            }
        }

        /// <summary>
        /// Each row gives a folder type, a leaf rule and the sorted ids it must select from the
        /// seed data. Workflows 1 'Backup daily' and 3 'Restore' are seeded true and 2 'Backup
        /// weekly' false. Group 1 'Laptops' holds two clients, alpha and beta, and group 2
        /// 'Servers' holds one, gamma. So with the value 2, filter 9 picks group 1 and filter 10
        /// picks group 2, and with bounds 2 and 5, filter 17 picks group 1 and filter 18 picks
        /// group 2. Values such as "it's" or "two" match nothing.
        /// </summary>
        [Theory]
        [InlineData("WORKFLOW", 7, "String", 3, "Backup", null, new[] { 1, 2 })]
        [InlineData("WORKFLOW", 7, "String", 4, "Backup", null, new[] { 3 })]
        [InlineData("WORKFLOW", 7, "String", 5, "Restore", null, new[] { 3 })]
        [InlineData("WORKFLOW", 7, "String", 6, "Restore", null, new[] { 1, 2 })]
        [InlineData("WORKFLOW", 7, "String", 7, "Backup d", null, new[] { 1 })]
        [InlineData("WORKFLOW", 7, "String", 8, "weekly", null, new[] { 2 })]
        [InlineData("WORKFLOW", 7, "String", 3, "it's", null, new int[0])]
        [InlineData("WORKFLOW", 8, "Bool", 1, "", null, new[] { 1, 3 })]
        [InlineData("WORKFLOW", 8, "Bool", 2, "", null, new[] { 2 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 9, "2", null, new[] { 1 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 10, "2", null, new[] { 2 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 13, "1", null, new[] { 1 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 14, "2", null, new[] { 2 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 15, "1", null, new[] { 1, 2 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 16, "1", null, new[] { 2 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 9, "two", null, new int[0])]
        [InlineData("CLIENT_GROUP", 5, "Integer", 17, "2", "5", new[] { 1 })]
        [InlineData("CLIENT_GROUP", 5, "Integer", 18, "2", "5", new[] { 2 })]
        [InlineData("CLIENT_GROUP", 6, "Text", 11, "gamma", null, new[] { 2 })]
        [InlineData("CLIENT_GROUP", 6, "Text", 12, "gamma", null, new[] { 1 })]
        public void Each_filter_selects_its_entities(string type, int propID, string propType, int filterID, string value, string secValue, int[] expected)
        {
            Assert.Equal(expected, Preview(type, Leaf(propID, propType, filterID, value, secValue)));
        }

        [Fact]
        public void Nested_groups_join_their_rules_with_their_own_operator()
        {
            // Only workflow 1 both contains Backup and is true.
            string backupsEnabled = Group("OP_AND", Leaf(7, "String", 3, "Backup"), Leaf(8, "Bool", 1, ""));

            // OR-ing with the Restore rule adds workflow 3, giving 1 and 3, where an AND at the
            // top would give none.
            Assert.Equal(new[] { 1, 3 }, Preview("WORKFLOW", Group("OP_OR", backupsEnabled, Leaf(7, "String", 5, "Restore"))));
        }

        [Fact]
        public void The_stored_folder_holds_each_rules_string_and_index()
        {
            int id = Create(5, "Described", "WORKFLOW", Group("OP_AND", Leaf(7, "String", 3, "Backup"), Leaf(8, "Bool", 1, "")));

            // Reads the folder as stored, through GetRawXml, to see the rule text that the create
            // generated.
            List<SmartFolderRuleWraper> rules = Decode<SmartFolderEntityInfo>(db.Context.GetRawXml(id)).folderRule.rules;

            // The expected strings keep the exact spacing the generator produces, double spaces
            // included.
            Assert.Equal("Name  contains Backup  ", rules[0].rule.ruleStringGenerated);
            Assert.Equal("Enabled is true ", rules[1].rule.ruleStringGenerated);
            Assert.Equal(1, rules[1].rule.ruleIndex);
            int between = Create(5, "Sized", "CLIENT_GROUP", Leaf(5, "Integer", 17, "2", "5"));
            Assert.Equal("Number of clients  between 2 and 5  ", Decode<SmartFolderEntityInfo>(db.Context.GetRawXml(between)).folderRule.ruleStringGenerated);
        }

        [Fact]
        public void A_name_is_refused_twice_under_one_parent_but_not_under_another()
        {
            int parent = Create(5, "Twice", "WORKFLOW");

            // Same name and type with no parent is refused while the first folder exists.
            GenericResp duplicate = Generic(Folder("Create", 5, "<smartFolderName>Twice</smartFolderName><folderType>WORKFLOW</folderType>"));
            int child = Create(5, "Twice", "WORKFLOW", null, "<parentEntity><smartFolderId>" + parent + "</smartFolderId></parentEntity>");

            Assert.Equal(1, duplicate.errorCode);
            Assert.Equal("Twice folder already exist.", duplicate.errorMessage);
            // A higher id shows that the child was really created under the parent.
            Assert.True(child > parent);
        }

        [Fact]
        public void Only_the_owner_or_the_administrator_may_update_or_delete()
        {
            int id = Create(5, "Guarded", "WORKFLOW");
            string folder = "<smartFolderId>" + id + "</smartFolderId><smartFolderName>Taken</smartFolderName><folderType>WORKFLOW</folderType>";

            // User 7 neither owns the folder nor passes the stubbed CommServe check, which accepts
            // only user 1.
            Assert.Equal("OPERATION FAILED: User does not have permission.", Generic(Folder("Update", 7, folder)).errorMessage);
            Assert.Equal("OPERATION FAILED: User does not have permission.", Generic(Folder("Delete", 7, folder)).errorMessage);
            // The refused update left the name unchanged.
            Assert.Equal(new[] { id }, db.Ids("select id from smart_folder where name = 'Guarded'"));
            // User 1 is not the owner, yet may delete.
            Assert.Equal(0, Generic(Folder("Delete", 1, folder)).errorCode);
        }

        [Fact]
        public void A_create_for_a_refused_entity_type_answers_nothing_and_stores_nothing()
        {
            // APP_CLIENT can be previewed but not created as a folder; the answer stays null.
            Assert.Null(Folder("Create", 5, "<smartFolderName>Clients</smartFolderName><folderType>APP_CLIENT</folderType>"));
            Assert.Empty(db.Ids("select id from smart_folder where name = 'Clients'"));
        }

        [Fact]
        public void A_message_that_does_not_decode_fails_the_operation()
        {
            // The root element is never closed, so the request cannot be parsed.
            GenericResp answer = Generic(Send(TagType.AppSmarFolderPerformOperationsRequest, 5, "<PerformSmartFolderReq>"));

            Assert.Equal(1, answer.errorCode);
            Assert.Equal("Operation failed.", answer.errorMessage);
        }
    }
}
