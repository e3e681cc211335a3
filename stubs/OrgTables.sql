-- Organisation tables of the organisation service stand-in.
-- A unit is a department or, with F_IS_POST=1, a post in its parent department.
CREATE TABLE T_ORG_UNIT (
    F_ID BIGINT PRIMARY KEY,
    F_NAME VARCHAR(200),
    F_PARENT_ID BIGINT,
    F_IS_POST INT NOT NULL DEFAULT 0
);
CREATE TABLE T_ORG_ROLE_GROUP (
    F_ID BIGINT PRIMARY KEY,
    F_NAME VARCHAR(200),
    F_PARENT_ID BIGINT
);
CREATE TABLE T_ORG_ROLE (
    F_ID BIGINT PRIMARY KEY,
    F_NAME VARCHAR(200),
    F_GROUP_ID BIGINT
);
-- A user's membership: F_OBJECT_TYPE 0 unit, 2 role, 3 role group; F_IS_PRIMARY marks the primary department.
CREATE TABLE T_ORG_USER_REL (
    F_USER_ID BIGINT,
    F_OBJECT_TYPE INT,
    F_OBJECT_ID BIGINT,
    F_IS_PRIMARY INT NOT NULL DEFAULT 0
);
