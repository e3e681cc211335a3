-- Sample of the example: an organisation, two functions with rules, and the entity Sample.Order.
-- Head(1) > Sales(2) > Sales East(3); the post Sales clerk(4) in Sales; the role Buyer(20) in the group Staff(10).
INSERT INTO T_ORG_UNIT (F_ID, F_NAME, F_PARENT_ID, F_IS_POST) VALUES
    (1, 'Head', NULL, 0), (2, 'Sales', 1, 0), (3, 'Sales East', 2, 0), (4, 'Sales clerk', 2, 1);
INSERT INTO T_ORG_ROLE_GROUP (F_ID, F_NAME, F_PARENT_ID) VALUES (10, 'Staff', NULL);
INSERT INTO T_ORG_ROLE (F_ID, F_NAME, F_GROUP_ID) VALUES (20, 'Buyer', 10);
-- Users: 1 in Sales East; 2 as Sales clerk and Buyer; 3 in Head.
INSERT INTO T_ORG_USER_REL (F_USER_ID, F_OBJECT_TYPE, F_OBJECT_ID, F_IS_PRIMARY) VALUES
    (1, 0, 3, 1), (2, 0, 4, 1), (2, 2, 20, 0), (3, 0, 1, 1);

INSERT INTO T_AUTH_RESOURCE (F_RESOURCE_ID, F_NAME, F_FULLCODE, F_IS_BUILDIN) VALUES (1, 'Orders', 'Sample.Order', 1);
INSERT INTO T_AUTH_FUNCTIONS (F_FUNCTION_ID, F_DISPLAY_NAME, F_FULL_CODE, F_IS_BUILDIN, F_LABEL, F_RESOURCE_ID, F_MODULE_CODE) VALUES
    (1, 'View orders', 'Sales.Order.View', 1, 1, 1, 'Sales'), (2, 'Edit orders', 'Sales.Order.Edit', 1, 2, 1, 'Sales');
-- Sales may view orders over 100 of the region North and its children (the rule JSON that
-- AuthorizeInfo.GetAuthorizeInfoJsonString makes of its XML); Buyers may edit every order.
INSERT INTO T_AUTH_OPT_RULE (F_OPT_ID, F_OBJECT_ID, F_OBJECT_TYPE, F_ALL, F_OPT_RULE) VALUES
    (1, 2, 0, 0, '{"AllAccept":false,"DataState":1,"Permission":false,"TypeName":"Sample.Order","VisablePropertys":null,"Conditions":{"Relation":2,"IsGroup":true,"IsFirstCondition":true,"Conditions":[{"Value":"100","Relation":2,"Operater":"Amount","OP":7,"IsGroup":false,"IsVariableCondition":false,"IsFirstCondition":true,"IsLastCondition":false},{"Value":"2","Relation":1,"Operater":"Region","OP":14,"IsGroup":false,"IsVariableCondition":false,"IsFirstCondition":false,"IsLastCondition":true,"OnlyChild":false,"IncludeChild":true,"FullCode":"1.2"}]}}'),
    (2, 20, 2, 1, NULL);

CREATE TABLE T_SAMPLE_REGION (Id BIGINT PRIMARY KEY, Name VARCHAR(50), FullCode VARCHAR(50));
INSERT INTO T_SAMPLE_REGION VALUES (1, 'All', '1'), (2, 'North', '1.2'), (3, 'North-East', '1.2.3');
CREATE TABLE T_SAMPLE_ORDER (Id BIGINT PRIMARY KEY, Amount DECIMAL(10,2), Region BIGINT);
INSERT INTO T_SAMPLE_ORDER VALUES (1, 250, 3), (2, 80, 2);
