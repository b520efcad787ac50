/*
 * Defines the DnAML metadata language as an Irony grammar, entirely inside one constructor. The
 * constructor declares the terminals and keyword terms, creates the nonterminals, assigns each
 * nonterminal a Rule, and sets Root to a comma-separated list of statements. Operator precedence
 * is then registered so the ambiguous binary expression rule can be resolved. Finally, punctuation
 * and transient marks trim the parse tree, so consumers see a tree without braces, brackets or
 * commas and without single-child wrapper nodes.
 */
using System.CodeDom;
using System.Linq;
using Irony.Ast;
using Irony.Parsing;

namespace MetadataCompiler.Grammar
{
  /// <summary>
  /// Registers the grammar under the language name "dnaml" with version 1.0, so Irony tooling can
  /// discover and label it.
  /// </summary>
  [Language("dnaml", "1.0", "Data and Analytics Markup Language Grammar")]
  public class DnAMLGrammar : Irony.Parsing.Grammar
  {
    /// <summary>
    /// Passing false to the Irony base constructor makes the grammar case-insensitive, so keywords
    /// such as TABLE and table match alike.
    /// </summary>
    public DnAMLGrammar() : base(false)
    {
      var comment = new CommentTerminal("comment", "/*", "*/");
      NonGrammarTerminals.Add(comment);

      //terminals
      var number = new NumberLiteral("number");
      // String literals use single quotes, and a doubled quote inside one stands for a literal
      // quote, e.g. 'it''s' holds the text it's.
      var stringLit = new StringLiteral("string", "'", StringOptions.AllowsDoubledQuote);

      var id_simple = new IdentifierTerminal("id_simple");
      // A double-quoted identifier with no escape processing, for names containing spaces or
      // reserved words.
      var id_simple_qouted = new StringLiteral("id_simple_qouted");
      id_simple_qouted.AddStartEnd("\"", StringOptions.NoEscapes);
      // Redirects quoted identifiers to the id_simple output terminal, so a name like "Order Date"
      // is accepted anywhere a plain id_simple is, including inside dotted Ids.
      id_simple_qouted.SetOutputTerminal(this, id_simple);

      //punctuation
      var comma = ToTerm(",");
      var dot = ToTerm(".");
      var semi = ToTerm(";");
      var colon = ToTerm(":");
      var openPar = ToTerm("(");
      var closePar = ToTerm(")");
      var openBrk = ToTerm("[");
      var closeBrk = ToTerm("]");
      var openBrc = ToTerm("{");
      var closeBrc = ToTerm("}");
      var kwReferences = ToTerm("REFERENCES");
      var kwReference = ToTerm("REFERENCE");
      var kwInferredMember = ToTerm("INFERREDMEMBER");
      var kwSubstituteValue = ToTerm("SUBSTITUTEVALUE");
      var kwSources = ToTerm("SOURCES");
      var kwSource = ToTerm("SOURCE");
      var kwOrigins = ToTerm("ORIGINS");

      //keywords
      //Schema
      var kwObject = ToTerm("OBJECT");
      var kwFolder = ToTerm("FOLDER");
      var kwTable = ToTerm("TABLE");
      var kwView = ToTerm("VIEW");
      var kwIdentity = ToTerm("IDENTITY");
      var kwNot = ToTerm("NOT");
      var kwUnique = ToTerm("UNIQUE");
      var kwKey = ToTerm("KEY");
      var kwPrimary = ToTerm("PRIMARY");
      var kwDefault = ToTerm("DEFAULT");
      var kwNull = ToTerm("NULL");
      var kwAs = ToTerm("AS");
      var kwUnion = ToTerm("UNION");
      var kwAll = ToTerm("ALL");
      var kwJoin = ToTerm("JOIN");
      var kwLeft = ToTerm("LEFT");
      var kwRight = ToTerm("RIGHT");
      var kwInner = ToTerm("INNER");
      var kwBetween = ToTerm("BETWEEN");
      var kwAnd = ToTerm("AND");
      var kwOr = ToTerm("OR");
      var kwOn = ToTerm("ON");
      var kwForeignObject = ToTerm("FOREIGNOBJECT");
      var kwPrimaryObject = ToTerm("PRIMARYOBJECT");
      var kwExpression = ToTerm("EXPRESSION");
      var kwColumns = ToTerm("COLUMNS");

      //governance
      var kwDocumentation = ToTerm("DOCUMENTATION");
      var kwBusiness = ToTerm("BUSINESS");
      var kwTechnical = ToTerm("TECHNICAL");
      var kwGovernance = ToTerm("GOVERNANCE");

      //landscape
      var kwLoad = ToTerm("LOAD");

      //logical
      var kwType = ToTerm("TYPE");

      //physical
      var kwSchedule = ToTerm("SCHEDULE");
      var kwWindow = ToTerm("WINDOW");
      var kwSla = ToTerm("SLA");
      var kwConsumers = ToTerm("CONSUMERS");
      var kwReport = ToTerm("REPORT");
      var kwAPI = ToTerm("API");
      var kwExport = ToTerm("EXPORT");

      var kwGlossary = ToTerm("GLOSSARY");
      var kwTerm = ToTerm("TERM");
      var kwExtends = ToTerm("EXTENDS");
      var kwDefinition = ToTerm("DEFINITION");
      var kwSynonyms = ToTerm("SYNONYMS");
      var kwRelatedTerms = ToTerm("RELATEDTERMS");
      var kwDescription = ToTerm("DESCRIPTION");
      var kwOwner = ToTerm("OWNER");
      var kwSteward = ToTerm("STEWARD");
      var kwCategory = ToTerm("CATEGORY");
      var kwValidFrom = ToTerm("VALIDFROM");
      var kwValidUntil = ToTerm("VALIDUNTIL");
      var kwRefreshCycle = ToTerm("REFRESHCYCLE");
      var kwDataQuality = ToTerm("DATAQUALITY");
      var kwRetention = ToTerm("RETENTION");
      var kwPartitionKey = ToTerm("PARTITIONKEY");
      var kwClassification = ToTerm("CLASSIFICATION");
      var kwPIIFields = ToTerm("PIIFIELDS");
      var kwGDPR = ToTerm("GDPR");
      var kwDsgvoRelevant = ToTerm("DSGVORELEVANT");
      var kwApprovalStatus = ToTerm("APPROVALSTATUS");
      var kwApprovedBy = ToTerm("APPROVEDBY");
      var kwApprovedDate = ToTerm("APPROVEDDATE");
      var kwExtendedVersion = ToTerm("VERSION");


      //non terminals
      var Id = new NonTerminal("Id");
      var SourceId = new NonTerminal("SourceId");
      var TargetId = new NonTerminal("TargetId");
      var Alias = new NonTerminal("Alias");
      var stmt = new NonTerminal("stmt");
      var stmtLine = new NonTerminal("stmtLine");
      var semiOpt = new NonTerminal("semiOpt");
      var commaOpt = new NonTerminal("commaOpt");
      var stmtList = new NonTerminal("stmtList");
      var createTableStmt = new NonTerminal("createTableStmt");
      var createViewStmt = new NonTerminal("createViewStmt");
      var refDef = new NonTerminal("refDef");
      var refStmtList = new NonTerminal("refStmtList");
      var refStmt = new NonTerminal("refStmt");
      var refFieldDef = new NonTerminal("refFieldDef");
      var refFieldDefExp = new NonTerminal("refFieldDefExp");
      var refFieldDefList = new NonTerminal("refFieldDefList");
      var refComparisonOperator = new NonTerminal("refComparisonOperator");
      var refName = new NonTerminal("refName");
      var refOrdinal = new NonTerminal("refOrdinal");
      var refInferredMember = new NonTerminal("refInferredMember");
      var refSubstitute = new NonTerminal("refSubstitute");
      var refSubstituteValue = new NonTerminal("refSubstituteValue");
      var refForeignKeyBaseTable = new NonTerminal("refForeignKeyBaseTable");
      var refPrimaryKeyBaseTable = new NonTerminal("refPrimaryKeyBaseTable");

      //common stuff
      var fieldsDef = new NonTerminal("fieldsDef");
      var fieldDef = new NonTerminal("fieldDef");
      var fieldDefList = new NonTerminal("fieldDefList");

      //Landscape definition
      var objOriginsDef = new NonTerminal("objOriginsDef");
      var objOriginsBehaviour = new NonTerminal("objOriginsBehaviour");
      var objOriginsBehaviourLogic = new NonTerminal("objOriginsBehaviourLogic");
      var objOriginJoinCondition = new NonTerminal("objOriginJoinCondition");
      var objOriginJoinConditionList = new NonTerminal("objOriginJoinConditionList");
      var objOriginJoinConditionDef = new NonTerminal("objOriginJoinConditionDef");
      var objOriginDefList = new NonTerminal("objOriginDefList");
      var objOriginDef = new NonTerminal("objOriginDef");
      var objOriginAliasDef = new NonTerminal("objOriginAliasDef");
      var objOriginDefFieldList = new NonTerminal("objOriginDefFieldList");
      var objOriginOptDefFieldList = new NonTerminal("objOriginOptDefFieldList");
      var objOriginDefField = new NonTerminal("objOriginDefField");

      var sourcesDef = new NonTerminal("sourcesDef");
      var sourceDefList = new NonTerminal("sourceDefList");
      var sourceDef = new NonTerminal("sourceDef");
      var sourceDefObjectList = new NonTerminal("sourceDefObjectList");
      var sourceDefObject = new NonTerminal("sourceDefObject");

      var folderDef = new NonTerminal("folderDef");
      var folderDefObjectList = new NonTerminal("folderDefObjectList");
      var folderDefObject = new NonTerminal("folderDefObject");

      //cols
      var nullSpecOpt = new NonTerminal("nullSpecOpt");
      var identitySpecOpt = new NonTerminal("identitySpecOpt");
      var typeName = new NonTerminal("typeName");
      var typeSpec = new NonTerminal("typeSpec");
      var typeParams = new NonTerminal("typeParams");
      var SpecOpt = new NonTerminal("SpecOpt");
      var SpecOptList = new NonTerminal("SpecOptList");
      var SpecOptTerm = new NonTerminal("SpecOptTerm");
      var key = new NonTerminal("key");
      var value = new NonTerminal("value");
      var constraintDef = new NonTerminal("constraintDef");

      //stuff
      var expression = new NonTerminal("expression");
      var exprList = new NonTerminal("exprList");
      var term = new NonTerminal("term");
      var tuple = new NonTerminal("tuple");
      var binExpr = new NonTerminal("binExpr");
      var unExpr = new NonTerminal("unExpr");
      var asOpt = new NonTerminal("asOpt");
      var aliasOpt = new NonTerminal("aliasOpt");
      var unOp = new NonTerminal("unOp");
      var binOp = new NonTerminal("binOp");


      var documentationDef = new NonTerminal("documentationDef");
      var docBusinessDef = new NonTerminal("docBusinessDef");
      var docTechnicalDef = new NonTerminal("docTechnicalDef");
      var docGovernanceDef = new NonTerminal("docGovernanceDef");
      var docBusinessFieldList = new NonTerminal("docBusinessFieldList");
      var docTechnicalFieldList = new NonTerminal("docTechnicalFieldList");
      var docGovernanceFieldList = new NonTerminal("docGovernanceFieldList");
      var docFieldDef = new NonTerminal("docFieldDef");
      var docFieldValue = new NonTerminal("docFieldValue");
      var docStringList = new NonTerminal("docStringList");

      var loadDef = new NonTerminal("loadDef");
      var loadFieldList = new NonTerminal("loadFieldList");
      var loadFieldDef = new NonTerminal("loadFieldDef");
      var consumersDef = new NonTerminal("consumersDef");
      var consumerDefList = new NonTerminal("consumerDefList");
      var consumerDef = new NonTerminal("consumerDef");
      var consumerType = new NonTerminal("consumerType");


      var glossaryDef = new NonTerminal("glossaryDef");
      var glossaryTermList = new NonTerminal("glossaryTermList");
      var glossaryTermDef = new NonTerminal("glossaryTermDef");
      var glossaryTermExtends = new NonTerminal("glossaryTermExtends");
      var glossaryTermFieldList = new NonTerminal("glossaryTermFieldList");
      var glossaryTermFieldDef = new NonTerminal("glossaryTermFieldDef");

      //rules
      commaOpt.Rule = Empty | comma;
      semiOpt.Rule = Empty | semi;
      Root = stmtList;
      // Top-level statements must be separated by commas and at least one is required, e.g. TABLE
      // a { }, FOLDER f { }.
      stmtList.Rule = MakePlusRule(stmtList, comma, stmtLine);
      stmtLine.Rule = stmt;
      // A SOURCE can appear either on its own at top level or nested inside SOURCES; folders and
      // sources may only contain tables and views.
      stmt.Rule = createTableStmt
        | createViewStmt
        | sourcesDef
        | sourceDef
        | folderDef
        | glossaryDef
        ;

      // Dotted names such as dbo.Customer.Id are one or more id_simple tokens joined by dots; the
      // dots are kept as delimiters of the list.
      Id.Rule = MakePlusRule(Id, dot, id_simple);
      // SourceId, TargetId and Alias share Id's shape but are separate nonterminals, so the tree
      // shows which side of a mapping or alias a name came from.
      SourceId.Rule = MakePlusRule(SourceId, dot, id_simple);
      TargetId.Rule = MakePlusRule(TargetId, dot, id_simple);
      Alias.Rule = MakePlusRule(Alias, dot, id_simple);

      aliasOpt.Rule = Empty | asOpt + Alias;
      asOpt.Rule = Empty | kwAs;
      // Optional bracketed tag list such as [pii, owner: 'sales', level: 3]; MakeStarRule allows
      // an empty [] as well.
      SpecOpt.Rule = Empty | (openBrk + SpecOptList + closeBrk);
      SpecOptList.Rule = MakeStarRule(SpecOptList, comma, SpecOptTerm);
      // A tag is either a bare Id or a key: value pair whose value is an Id, a quoted string or a
      // number.
      SpecOptTerm.Rule = Id | (key + colon + value);
      key.Rule = Id;
      value.Rule = Id | stringLit | number;


      //common stuff
      fieldsDef.Rule = Empty | (kwColumns + "{" + fieldDefList + "}");
      fieldDefList.Rule = MakePlusRule(fieldDefList, comma, fieldDef);
      // Column parts must come in this exact order; e.g. Id INT IDENTITY(1,1) NOT NULL PRIMARY KEY
      // [pk] parses as name Id, type INT, no typeParams, identity seed 1 and step 1, NOT NULL,
      // PRIMARY KEY, then the tag list. Only one constraint is allowed per column.
      fieldDef.Rule = (Id + typeName + typeParams + identitySpecOpt + nullSpecOpt + constraintDef + SpecOpt)
        ;




      //Fields specifications
      nullSpecOpt.Rule = Empty | kwNull | (kwNot + kwNull);
      // IDENTITY may appear bare or with two numbers, read here as seed and increment.
      identitySpecOpt.Rule = Empty | kwIdentity | (kwIdentity + "(" + number + comma + number + ")");
      ////add more types here
      typeName.Rule = ToTerm("BOOLEAN") | "DATETIMEOFFSET" | "DATETIME" | "DATE" | "TIME" | "TIMESTAMP" | "FLOAT" | "DECIMAL" | "MONEY" | "SMALLMONEY" | "BIGINT" | "INT" | "SMALLINT" | "TINYINT" | "NVARCHAR" | "NCHAR" | "VARCHAR" | "CHAR" | "VARBINARY" | "BINARY" | "UNIQUEIDENTIFIER"
        | "GEOMETRY" | "GEOGRAPHY" | "SPARTAL"
        | "XML"
        | "JSON";
      ;

      // Length or precision after the type: an identifier as in NVARCHAR(MAX), one number as in
      // VARCHAR(50), or two numbers as in DECIMAL(18,2).
      typeParams.Rule = Empty
        | "(" + Id + ")"
        | "(" + number + ")"
        | "(" + number + comma + number + ")"
        ;
      // DEFAULT takes a full expression, so DEFAULT 0 and DEFAULT -1 * 2 both parse through the
      // expression rules below.
      constraintDef.Rule = Empty
        | kwDefault + expression
        | kwPrimary + kwKey
        | kwUnique;


      // ORIGINS takes an optional UNION or JOIN behaviour, an optional tag list, then a braced
      // list of origin objects that may be empty.
      objOriginsDef.Rule = Empty | (kwOrigins + objOriginsBehaviour + SpecOpt + "{" + objOriginDefList + "}");
      objOriginsBehaviour.Rule = Empty | kwUnion | kwJoin;
      // Each origin entry can have its own prefix; two-word forms such as UNION ALL and LEFT JOIN
      // are sequences of separate keyword terms.
      objOriginsBehaviourLogic.Rule = Empty
        | kwUnion
        | kwUnion + kwAll
        | kwInner + kwJoin
        | kwLeft + kwJoin
        | kwRight + kwJoin
        ;
      objOriginDefList.Rule = Empty | MakePlusRule(objOriginDefList, comma, objOriginDef);
      // An origin entry reads, e.g., LEFT JOIN OBJECT sales.Orders AS o ON o.Id = c.OrderId { o.Id
      // = OrderId }; everything except OBJECT and its Id is optional.
      objOriginDef.Rule = objOriginsBehaviourLogic + kwObject + Id + objOriginAliasDef + objOriginJoinCondition + SpecOpt + objOriginOptDefFieldList;
      objOriginAliasDef.Rule = Empty | kwAs + Id;
      objOriginJoinCondition.Rule = Empty | kwOn + objOriginJoinConditionList;
      // Join conditions are not separated by commas; each one after the first can be joined with
      // AND or OR, as stated by the prefix below.
      objOriginJoinConditionList.Rule = MakePlusRule(objOriginJoinConditionList, objOriginJoinConditionDef);
      objOriginJoinConditionDef.Rule = (Empty | kwAnd | kwOr) + expression;
      objOriginOptDefFieldList.Rule = Empty | "{" + objOriginDefFieldList + "}" ;
      objOriginDefFieldList.Rule = MakePlusRule(objOriginDefFieldList, comma, objOriginDefField);
      // Maps a field of the origin object to a target field; the = token stays in the tree because
      // it is not marked as punctuation.
      objOriginDefField.Rule = SourceId + ToTerm("=") + TargetId;

      sourcesDef.Rule = kwSources + SpecOpt + "{" + sourceDefList + "}";
      sourceDefList.Rule = Empty | MakePlusRule(sourceDefList, comma, sourceDef);
      // A source names itself with an Id, may carry tags, and holds zero or more tables or views
      // separated by commas.
      sourceDef.Rule = kwSource + Id + SpecOpt + "{" + sourceDefObjectList + "}";
      sourceDefObjectList.Rule = Empty | MakePlusRule(sourceDefObjectList, comma, sourceDefObject);
      sourceDefObject.Rule = createTableStmt | createViewStmt;
      folderDef.Rule = kwFolder + Id + SpecOpt + "{" + folderDefObjectList + "}";
      folderDefObjectList.Rule = Empty | MakePlusRule(folderDefObjectList, comma, folderDefObject);
      folderDefObject.Rule = createTableStmt | createViewStmt;

      glossaryDef.Rule = kwGlossary + SpecOpt + "{" + glossaryTermList + "}";
      glossaryTermList.Rule = Empty | MakePlusRule(glossaryTermList, comma, glossaryTermDef);
      // A glossary term may EXTEND another term by Id, and its braced field list must contain at
      // least one field.
      glossaryTermDef.Rule = kwTerm + Id + glossaryTermExtends + SpecOpt + "{" + glossaryTermFieldList + "}";
      glossaryTermExtends.Rule = Empty | kwExtends + Id;
      glossaryTermFieldList.Rule = MakePlusRule(glossaryTermFieldList, comma, glossaryTermFieldDef);
      // DEFINITION and OWNER take a single string, SYNONYMS and RELATEDTERMS take a bracketed
      // string list, and any other Id: value pair is accepted through the last alternative.
      glossaryTermFieldDef.Rule = kwDefinition + colon + stringLit
        | kwSynonyms + colon + "[" + docStringList + "]"
        | kwRelatedTerms + colon + "[" + docStringList + "]"
        | kwOwner + colon + stringLit
        | Id + colon + docFieldValue
        ;
      // String lists need at least one string, so an empty [] is rejected wherever docStringList
      // is used.
      docStringList.Rule = MakePlusRule(docStringList, comma, stringLit);

      //documentation
      documentationDef.Rule = Empty | (kwDocumentation + "{" + docBusinessDef
        + commaOpt + docTechnicalDef
        + commaOpt + docGovernanceDef
        + "}");
      // Each documentation subsection, when present, needs at least one field, and all three share
      // the same field rule.
      docBusinessDef.Rule = Empty | (kwBusiness + "{" + docBusinessFieldList + "}");
      docBusinessFieldList.Rule = MakePlusRule(docBusinessFieldList, comma, docFieldDef);
      docTechnicalDef.Rule = Empty | (kwTechnical + "{" + docTechnicalFieldList + "}");
      docTechnicalFieldList.Rule = MakePlusRule(docTechnicalFieldList, comma, docFieldDef);
      docGovernanceDef.Rule = Empty | (kwGovernance + "{" + docGovernanceFieldList + "}");
      docGovernanceFieldList.Rule = MakePlusRule(docGovernanceFieldList, comma, docFieldDef);
      // Named documentation keys take a string, PIIFIELDS takes a string list, while VALIDUNTIL,
      // GDPR and DSGVORELEVANT accept the wider docFieldValue; unknown keys fall through to the
      // Id: value alternative.
      docFieldDef.Rule = kwDescription + colon + stringLit
        | kwOwner + colon + stringLit
        | kwSteward + colon + stringLit
        | kwCategory + colon + stringLit
        | kwValidFrom + colon + stringLit
        | kwValidUntil + colon + docFieldValue
        | kwRefreshCycle + colon + stringLit
        | kwDataQuality + colon + stringLit
        | kwRetention + colon + stringLit
        | kwPartitionKey + colon + stringLit
        | kwClassification + colon + stringLit
        | kwPIIFields + colon + "[" + docStringList + "]"
        | kwGDPR + colon + docFieldValue
        | kwDsgvoRelevant + colon + docFieldValue
        | kwApprovalStatus + colon + stringLit
        | kwApprovedBy + colon + stringLit
        | kwApprovedDate + colon + stringLit
        | kwExtendedVersion + colon + stringLit
        | Id + colon + docFieldValue
        ;
      // A loose field value: string, number, true, false or NULL. This rule is transient, so the
      // tree holds the literal node directly.
      docFieldValue.Rule = stringLit | number | ToTerm("true") | ToTerm("false") | kwNull;

      //load
      loadDef.Rule = Empty | (kwLoad + "{" + loadFieldList + "}");
      loadFieldList.Rule = MakePlusRule(loadFieldList, comma, loadFieldDef);
      // TYPE, SCHEDULE, WINDOW and SLA take strings; other keys use the generic Id: value form.
      loadFieldDef.Rule = kwType + colon + stringLit
        | kwSchedule + colon + stringLit
        | kwWindow + colon + stringLit
        | kwSla + colon + stringLit
        | Id + colon + docFieldValue
        ;

      //consumers
      consumersDef.Rule = Empty | (kwConsumers + "{" + consumerDefList + "}");
      consumerDefList.Rule = MakePlusRule(consumerDefList, comma, consumerDef);
      // A consumer is a kind keyword followed by a quoted name and optional tags, e.g. REPORT
      // 'Monthly Sales' [team: 'finance'].
      consumerDef.Rule = consumerType + stringLit + SpecOpt;
      consumerType.Rule = kwReport | kwAPI | kwExport | kwTable | kwView;

      // Table sections must follow this fixed order: DOCUMENTATION, LOAD, COLUMNS, ORIGINS,
      // CONSUMERS, REFERENCES. Each is optional and the commas between them are optional, so
      // placing COLUMNS before DOCUMENTATION fails to parse.
      createTableStmt.Rule = kwTable + Id + SpecOpt + "{" + documentationDef
        + commaOpt + loadDef
        + commaOpt + fieldsDef
        + commaOpt + objOriginsDef
        + commaOpt + consumersDef
        + commaOpt + refDef
        + "}";
      // Views use the same body as tables and differ only in the leading VIEW keyword.
      createViewStmt.Rule = kwView + Id + SpecOpt + "{" + documentationDef
        + commaOpt + loadDef
        + commaOpt + fieldsDef
        + commaOpt + objOriginsDef
        + commaOpt + consumersDef
        + commaOpt + refDef
        + "}";

      // REFERENCES wraps a comma-separated list of REFERENCE entries, and the list may be empty.
      refDef.Rule = Empty | (kwReferences + SpecOpt + "{" + refStmtList + "}");
      refStmtList.Rule = Empty | MakePlusRule(refStmtList, comma, refStmt);
      // Both alternatives share the same header; the first adds a braced list of field pairings,
      // the second ends after the optional tags.
      refStmt.Rule = (kwReference + refName + refForeignKeyBaseTable + refPrimaryKeyBaseTable + refSubstitute + refInferredMember + SpecOpt + "{" + refFieldDefList + "}")
        | (kwReference + refName + refForeignKeyBaseTable + refPrimaryKeyBaseTable + refSubstitute + refInferredMember + SpecOpt);
      // FOREIGNOBJECT and PRIMARYOBJECT are both required and must appear in this order, each
      // written as keyword, colon, Id.
      refForeignKeyBaseTable.Rule = kwForeignObject + colon + Id;
      refPrimaryKeyBaseTable.Rule = kwPrimaryObject + colon + Id;
      // An optional substitute value is a number or a string, and the bare INFERREDMEMBER flag may
      // follow it.
      refSubstitute.Rule = Empty | (kwSubstituteValue + colon + refSubstituteValue);
      refSubstituteValue.Rule = number | stringLit;
      refInferredMember.Rule = Empty | kwInferredMember;

      // The reference name is optional, so REFERENCE FOREIGNOBJECT: a PRIMARYOBJECT: b is valid.
      refName.Rule = Empty | Id;
      refFieldDefList.Rule = MakePlusRule(refFieldDefList, comma, refFieldDef);
      // A pairing compares two fields, optionally with an EXPRESSION string, or tests a range such
      // as ValidDate BETWEEN FromDate AND ToDate, or compares a field with a string literal on
      // either side.
      refFieldDef.Rule = (Id + refComparisonOperator + Id + refFieldDefExp + SpecOpt)
        | (Id + kwBetween + Id + kwAnd + Id + SpecOpt)
        | (Id + refComparisonOperator + stringLit + SpecOpt)
        | (stringLit + refComparisonOperator + Id + SpecOpt)
        ;
      refFieldDefExp.Rule = Empty | (kwExpression + colon + stringLit);
      refComparisonOperator.Rule = ToTerm("=") | "!=" | "<>" | ">" | "<" | ">=" | "<=";

      exprList.Rule = MakePlusRule(exprList, comma, expression);

      // Expressions are terms, a unary operator applied to a term, or a binary expression; binExpr
      // is ambiguous on its own and relies on the precedence registered below.
      expression.Rule = term | unExpr | binExpr;
      term.Rule = Id | stringLit | number | tuple;
      unExpr.Rule = unOp + term;
      // A parenthesised comma list forms a tuple, used e.g. for the right-hand side of IN.
      tuple.Rule = "(" + exprList + ")";
      unOp.Rule = kwNot | "+" | "-" | "~";
      binExpr.Rule = expression + binOp + expression;

      // NOT LIKE and NOT IN are two-token operators built from the NOT keyword followed by LIKE or
      // IN.
      binOp.Rule = ToTerm("+") | "-" | "*" | "/" | "%" | "&" | "|" | "^" | "="
                 | ">" | "<" | ">=" | "<=" | "<>" | "!=" | "!<" | "!>"
                 | "AND" | "OR" | "LIKE" | kwNot + "LIKE" | "IN" | kwNot + "IN" ;


      ////Operators Precedence

      RegisterOperators(10, "*", "/", "%"); //Here we register in the multiplication level
      RegisterOperators(9, "+", "-");
      RegisterOperators(8, "=", ">", "<", ">=", "<=", "<>", "!=", "!<", "!>", "LIKE", "IN");
      // Bitwise operators sit below comparisons, so a & b = c groups as a & (b = c).
      RegisterOperators(7, "^", "&", "|");

      RegisterOperators(6, kwNot);
      RegisterOperators(5, "AND");
      RegisterOperators(4, "OR");


      ////Punctuation
      //Mark some symbols as punctuation to make them away from AST tree
      MarkPunctuation(";", ",", "(", ")", "{", "}", "[", "]", ":");
      // asOpt and semiOpt nodes are removed entirely, so an optional AS leaves no node behind.
      MarkPunctuation(asOpt, semiOpt);

      ////Transient Term
      //This will cause to replace transient nodes with their only child node. 
      MarkTransient(stmt, term, asOpt, aliasOpt, stmtLine, expression, unOp, tuple, consumerType, docFieldValue);

      // binOp takes the precedence of the operator token it wraps, which lets the parser use the
      // registered levels when resolving binExpr conflicts.
      binOp.SetFlag(TermFlags.InheritPrecedence);
    }
  }
}
