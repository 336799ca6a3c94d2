-- Back end's tables. Entity types are CvEntitiesMsg.EntityType numbers: 0 ClientLocalSmartFolder,
-- 1 APP_CLIENT, 2 APPLICATION, 3 APP_GROUPS, 4 APP_CLIENT_GROUP (and CLIENT_GROUP), 5 WORKFLOW.
create table smart_folder (
    id serial primary key,
    name text not null,
    description text,
    folder_type int not null,
    flags int not null,
    parent_id int not null,
    folder_xml text,
    rule_query text,
    created_by int,
    created_time int,
    modified_time int
);
create table smart_folder_assoc (
    folder_id int not null references smart_folder on delete cascade,
    entity_id int not null,
    entity_type int not null
);
create table sec_creator (entity_type int, entity_id int, user_id int, primary key (entity_type, entity_id));
create table sec_association (entity_type int, entity_id int, user_id int, role_id int);
create table audit (id serial primary key, audit_xml text, audit_time timestamp default now());

-- the entities that folders gather; a user's system fills them
create table app_client (id int primary key, name text);
create table App_Application (id int primary key, name text);
create table app_clientgroup (id int primary key, name text);
create table app_clientgroup_client (group_id int references app_clientgroup on delete cascade, client_id int references app_client on delete cascade);
create table WF_Definition (WorkflowId int primary key, name text, enabled boolean, status int);

-- the properties that rules filter on, each with its SQL function
create table sf_property (prop_id int primary key, folder_type int, label text, prop_type int, func_name text, is_complex boolean, enum_name text);
create table sf_enum_value (enum_name text, value int, name text);

create function sf_client_name(int) returns text language sql as 'select name from app_client where id = $1';
create function sf_application_name(int) returns text language sql as 'select name from App_Application where id = $1';
create function sf_clientgroup_name(int) returns text language sql as 'select name from app_clientgroup where id = $1';
create function sf_clientgroup_client_count(int) returns int language sql as
    'select count(*)::int from app_clientgroup_client where group_id = $1';
create function sf_clientgroup_client(int, text, text) returns int language sql as
    'select case when exists (select 1 from app_clientgroup_client g join app_client c on c.id = g.client_id
        where g.group_id = $1 and c.name = $3) = ($2 = ''='') then 1 else 0 end';
create function sf_workflow_name(int) returns text language sql as 'select name from WF_Definition where WorkflowId = $1';
create function sf_workflow_enabled(int) returns int language sql as
    'select case when enabled then 1 else 0 end from WF_Definition where WorkflowId = $1';
create function sf_workflow_status(int) returns int language sql as 'select status from WF_Definition where WorkflowId = $1';

-- prop_type: 1 Bool, 2 String, 3 Enum, 4 Integer, 5 Text
insert into sf_property values
    (1, 1, 'Name', 2, 'sf_client_name', false, null),
    (2, 2, 'Name', 2, 'sf_application_name', false, null),
    (3, 3, 'Name', 2, 'sf_client_name', false, null),
    (4, 4, 'Name', 2, 'sf_clientgroup_name', false, null),
    (5, 4, 'Number of clients', 4, 'sf_clientgroup_client_count', false, null),
    (6, 4, 'Client', 5, 'sf_clientgroup_client', true, null),
    (7, 5, 'Name', 2, 'sf_workflow_name', false, null),
    (8, 5, 'Enabled', 1, 'sf_workflow_enabled', false, null),
    (9, 5, 'Status', 3, 'sf_workflow_status', false, 'WorkflowStatus');
insert into sf_enum_value values ('WorkflowStatus', 1, 'Active'), ('WorkflowStatus', 2, 'Suspended');
