-- TemplateDB: rule and prompt templates offered when rules are written (EngageDAL.GetRuleTemplates).
-- PostgreSQL 15, loaded into the database "template". Identifiers are unquoted (case-insensitive names).
-- A ParseTree is the rule's XML: <rule type="code">C# condition over the rule variables</rule>.

CREATE TABLE PromptTemplates (
    PK_PromptTemplate serial PRIMARY KEY,
    Name              varchar(200) NOT NULL,
    PromptText        text
);

CREATE TABLE RuleTemplates (
    PK_RuleTemplate   serial PRIMARY KEY,
    Name              varchar(200) NOT NULL,
    ParseTree         text NOT NULL,
    FK_PromptTemplate int NOT NULL REFERENCES PromptTemplates
);

INSERT INTO PromptTemplates (Name, PromptText) VALUES
    ('Ask for e-mail', 'We have no e-mail address for this guest. Please ask for one.'),
    ('Birthday', 'The guest has a birthday this month.');
INSERT INTO RuleTemplates (Name, ParseTree, FK_PromptTemplate) VALUES
    ('No e-mail on file', '<rule type="code"><![CDATA[!hasEmail]]></rule>', 1),
    ('Birthday this month', '<rule type="code"><![CDATA[hasBirthday.Month == DateTime.Now.Month]]></rule>', 2);
