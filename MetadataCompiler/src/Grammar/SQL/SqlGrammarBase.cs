/*
 * Builds an Irony grammar that parses a script of one or more CREATE TABLE or CREATE VIEW
 * statements, each optionally ended by a semicolon. The constructor works in four steps: it
 * declares the terminals, then the non-terminals, then the rules, and finally sets operator
 * precedence and shapes the tree. Quoted identifiers are reported as ordinary identifiers, and
 * several non-terminals share one tree name, so the parse tree has the node names the walker reads
 * rather than the variable names used here.
 */
using System.Collections.Generic;
using System.Linq;
using Irony.Parsing;

namespace MetadataCompiler.Grammar.SQL
{
  /// <summary>
  /// Shared SQL DDL grammar: CREATE TABLE with column and table constraints, and CREATE VIEW ... AS
  /// SELECT. The non-terminal names are the ones MetadataCompiler's tree walker reads, so a dialect
  /// only decides its quoted identifiers and its type names.
  /// </summary>
  public abstract class SqlGrammarBase : Irony.Parsing.Grammar
  {
    /// <param name="typeNames">Type names of the dialect; a name with a space is one multi-word type.</param>
    /// <param name="identifierQuotes">Start and end characters of the dialect's quoted identifiers.</param>
    protected SqlGrammarBase(IEnumerable<string> typeNames, params (string Start, string End)[] identifierQuotes) : base(false)
    {
      // Comments are non-grammar terminals, so the scanner skips them between any two tokens and
      // they never reach the rules.
      NonGrammarTerminals.Add(new CommentTerminal("comment", "/*", "*/"));
      // A line comment ends at either a bare line feed or a CR LF pair.
      NonGrammarTerminals.Add(new CommentTerminal("line_comment", "--", "\n", "\r\n"));

      //terminals
      var number = new NumberLiteral("number");
      // Single-quoted strings; a doubled quote inside one stands for a single quote character, as
      // in 'it''s'.
      var stringLit = new StringLiteral("string", "'", StringOptions.AllowsDoubledQuote);
      // Besides letters and digits, an identifier may contain _ @ # $, but it may start only with
      // a letter or _ @ #.
      var id_simple = new IdentifierTerminal("id_simple", "_@#$", "_@#");
      // Quoted identifiers are reported as id_simple, so every rule that takes a name takes them.
      var id_simple_quoted = new StringLiteral("id_simple_quoted");
      // Each start/end pair becomes one accepted delimiter, and NoEscapes keeps the text between
      // the delimiters literal.
      foreach (var (start, end) in identifierQuotes)
      {
        id_simple_quoted.AddStartEnd(start, end, StringOptions.NoEscapes);
      }
      // The scanner emits these tokens as id_simple, so the parser cannot tell a quoted name from
      // a bare one.
      id_simple_quoted.SetOutputTerminal(this, id_simple);

      var comma = ToTerm(",");
      var dot = ToTerm(".");
      var CREATE = ToTerm("CREATE");
      var TABLE = ToTerm("TABLE");
      var VIEW = ToTerm("VIEW");
      var OR = ToTerm("OR");
      var AND = ToTerm("AND");
      var NOT = ToTerm("NOT");
      var NULL = ToTerm("NULL");
      var AS = ToTerm("AS");
      var ON = ToTerm("ON");
      var KEY = ToTerm("KEY");
      var PRIMARY = ToTerm("PRIMARY");
      var UNIQUE = ToTerm("UNIQUE");
      var JOIN = ToTerm("JOIN");
      var BY = ToTerm("BY");

      //non terminals
      var Id = new NonTerminal("Id");
      var Alias = new NonTerminal("Alias");
      var stmtList = new NonTerminal("stmtList");
      var stmtLine = new NonTerminal("stmtLine");
      var stmt = new NonTerminal("stmt");
      var semiOpt = new NonTerminal("semiOpt");
      var createOpt = new NonTerminal("createOpt");
      var createTableStmt = new NonTerminal("createTableStmt");
      var createViewStmt = new NonTerminal("createViewStmt");
      var fieldDefList = new NonTerminal("fieldDefList");
      var fieldDef = new NonTerminal("fieldDef");
      var typeName = new NonTerminal("typeName");
      var typeParams = new NonTerminal("typeParams");
      var identitySpecOpt = new NonTerminal("identitySpecOpt");
      var nullSpecOpt = new NonTerminal("nullSpecOpt");
      // Column constraint (read for PRIMARY, KEY, UNIQUE) and table constraint (read for its
      // constraintTypeOpt) carry the same name in the tree, as the walker expects.
      var constraintDef = new NonTerminal("constraintDef");
      var tableConstraintDef = new NonTerminal("constraintDef");
      var constraintListOpt = new NonTerminal("constraintListOpt");
      var constraintNameOpt = new NonTerminal("constraintNameOpt");
      var constraintTypeOpt = new NonTerminal("constraintTypeOpt");
      var clusteredOpt = new NonTerminal("clusteredOpt");
      var idlistPar = new NonTerminal("idlistPar");
      var idlist = new NonTerminal("idlist");
      var selectStmt = new NonTerminal("selectStmt");
      var selRestrOpt = new NonTerminal("selRestrOpt");
      var topOpt = new NonTerminal("topOpt");
      var selList = new NonTerminal("selList");
      var columnItemList = new NonTerminal("columnItemList");
      var columnItem = new NonTerminal("columnItem");
      var columnSource = new NonTerminal("columnSource");
      var convertion = new NonTerminal("convertion");
      var aliasOpt = new NonTerminal("aliasOpt");
      var asOpt = new NonTerminal("asOpt");
      var fromClauseOpt = new NonTerminal("fromClauseOpt");
      // A FROM or JOIN source: the object name and its alias; shares the walker's name idlist.
      var sourceIdlist = new NonTerminal("idlist");
      var joinChainOptList = new NonTerminal("joinChainOptList");
      var joinChainOpt = new NonTerminal("joinChainOpt");
      var joinKindOpt = new NonTerminal("joinKindOpt");
      var joinSource = new NonTerminal("joinSource");
      var joinConditionOpt = new NonTerminal("joinConditionOpt");
      var whereClauseOpt = new NonTerminal("whereClauseOpt");
      var groupClauseOpt = new NonTerminal("groupClauseOpt");
      var havingClauseOpt = new NonTerminal("havingClauseOpt");
      var orderClauseOpt = new NonTerminal("orderClauseOpt");
      var orderList = new NonTerminal("orderList");
      var orderMember = new NonTerminal("orderMember");
      var orderDirOpt = new NonTerminal("orderDirOpt");
      var expression = new NonTerminal("expression");
      var exprList = new NonTerminal("exprList");
      var term = new NonTerminal("term");
      var tuple = new NonTerminal("tuple");
      var unExpr = new NonTerminal("unExpr");
      var unOp = new NonTerminal("unOp");
      var binExpr = new NonTerminal("binExpr");
      var binOp = new NonTerminal("binOp");
      var funCall = new NonTerminal("funCall");
      var funArgs = new NonTerminal("funArgs");

      //rules
      Root = stmtList;
      stmtList.Rule = MakePlusRule(stmtList, stmtLine);
      stmtLine.Rule = stmt + semiOpt;
      semiOpt.Rule = Empty | ";";
      stmt.Rule = createTableStmt | createViewStmt;

      // One or more identifiers joined by dots, so dbo.Orders produces an Id with two id_simple
      // children.
      Id.Rule = MakePlusRule(Id, dot, id_simple);
      // Alias has the same shape as Id but its own node name, so an alias stays distinguishable
      // from the source name in the tree.
      Alias.Rule = MakePlusRule(Alias, dot, id_simple);
      asOpt.Rule = Empty | AS;
      aliasOpt.Rule = Empty | asOpt + Alias;

      // Accepts CREATE, CREATE OR REPLACE and CREATE OR ALTER.
      createOpt.Rule = CREATE | CREATE + OR + "REPLACE" | CREATE + OR + "ALTER";

      // Table constraints follow the columns inside the parentheses, each after a comma.
      createTableStmt.Rule = createOpt + TABLE + Id + "(" + fieldDefList + constraintListOpt + ")";
      // A table needs at least one column, and its columns are separated by commas.
      fieldDefList.Rule = MakePlusRule(fieldDefList, comma, fieldDef);
      fieldDef.Rule = Id + typeName + typeParams + identitySpecOpt + nullSpecOpt + constraintDef;
      // Folds every dialect type name into a chain of alternatives; LINQ Aggregate without a seed
      // throws on an empty sequence, so typeNames must name at least one type.
      typeName.Rule = typeNames.Select(t => (BnfExpression)ToTerm(t)).Aggregate((a, b) => a | b);
      // Sizes take the forms (MAX), (50) or (18,2).
      typeParams.Rule = Empty
        | "(" + Id + ")"
        | "(" + number + ")"
        | "(" + number + comma + number + ")";
      // IDENTITY appears either alone or with a seed and an increment, as in IDENTITY(1,1).
      identitySpecOpt.Rule = Empty | "IDENTITY" | ToTerm("IDENTITY") + "(" + number + comma + number + ")";
      nullSpecOpt.Rule = Empty | NULL | NOT + NULL;
      // A column carries at most one of these constraints: a DEFAULT, a PRIMARY KEY or a UNIQUE.
      // Because fieldDef holds a single constraintDef, a column written as DEFAULT 0 PRIMARY KEY
      // is rejected.
      constraintDef.Rule = Empty
        | "DEFAULT" + expression
        | constraintNameOpt + PRIMARY + KEY + clusteredOpt
        | constraintNameOpt + UNIQUE + clusteredOpt;
      constraintNameOpt.Rule = Empty | "CONSTRAINT" + Id;
      clusteredOpt.Rule = Empty | "CLUSTERED" | "NONCLUSTERED";

      // Zero or more table constraints may follow the columns.
      constraintListOpt.Rule = MakeStarRule(constraintListOpt, tableConstraintDef);
      // The comma belongs to each constraint rather than acting as a list separator, because the
      // first constraint must also be preceded by a comma after the last column.
      tableConstraintDef.Rule = comma + constraintNameOpt + constraintTypeOpt;
      // A foreign key has two parenthesised column lists, as in FOREIGN KEY (a) REFERENCES T (b).
      constraintTypeOpt.Rule = PRIMARY + KEY + clusteredOpt + idlistPar
        | UNIQUE + clusteredOpt + idlistPar
        | "FOREIGN" + KEY + idlistPar + "REFERENCES" + Id + idlistPar;
      idlistPar.Rule = "(" + idlist + ")";
      idlist.Rule = MakePlusRule(idlist, comma, Id);

      // The body of a view is exactly one SELECT; set operators such as UNION are not in the
      // grammar.
      createViewStmt.Rule = createOpt + VIEW + Id + AS + selectStmt;
      // The clauses must appear in this fixed order, and each of them except the column list may
      // be left out.
      selectStmt.Rule = "SELECT" + selRestrOpt + topOpt + selList + fromClauseOpt + whereClauseOpt
        + groupClauseOpt + havingClauseOpt + orderClauseOpt;
      selRestrOpt.Rule = Empty | "ALL" | "DISTINCT";
      // TOP takes a bare number and not a parenthesised expression.
      topOpt.Rule = Empty | "TOP" + number;
      // A star is accepted only as the whole column list; a qualified star such as t.* matches
      // none of the columnSource forms.
      selList.Rule = columnItemList | "*";
      columnItemList.Rule = MakePlusRule(columnItemList, comma, columnItem);
      columnItem.Rule = columnSource + aliasOpt;
      // A plain or qualified column, a type conversion of one, or any other call.
      columnSource.Rule = Id
        | ToTerm("CAST") + "(" + Id + AS + convertion + ")"
        | ToTerm("CONVERT") + "(" + convertion + comma + Id + ")"
        | funCall
        | number
        | stringLit;
      // A target type with an optional size, as in CAST(x AS DECIMAL(18,2)), provided the dialect
      // lists DECIMAL.
      convertion.Rule = typeName + typeParams;
      funCall.Rule = Id + "(" + funArgs + ")";
      // The arguments are empty, a lone star as in COUNT(*), or a comma-separated list of
      // expressions.
      funArgs.Rule = Empty | "*" | exprList;

      // FROM takes one source followed by zero or more joins; comma-separated sources are not
      // accepted.
      fromClauseOpt.Rule = Empty | "FROM" + sourceIdlist + joinChainOptList;
      sourceIdlist.Rule = Id + aliasOpt;
      joinChainOptList.Rule = MakeStarRule(joinChainOptList, joinChainOpt);
      joinChainOpt.Rule = joinKindOpt + JOIN + joinSource + joinConditionOpt;
      // An empty kind means a plain JOIN; OUTER is allowed only after LEFT, RIGHT or FULL.
      joinKindOpt.Rule = Empty | "INNER" | "LEFT" | "RIGHT" | "FULL" | "CROSS"
        | ToTerm("LEFT") + "OUTER" | ToTerm("RIGHT") + "OUTER" | ToTerm("FULL") + "OUTER";
      joinSource.Rule = sourceIdlist;
      // ON is optional, so CROSS JOIN t parses without a condition.
      joinConditionOpt.Rule = Empty | ON + expression;
      whereClauseOpt.Rule = Empty | "WHERE" + expression;
      groupClauseOpt.Rule = Empty | "GROUP" + BY + exprList;
      havingClauseOpt.Rule = Empty | "HAVING" + expression;
      orderClauseOpt.Rule = Empty | "ORDER" + BY + orderList;
      orderList.Rule = MakePlusRule(orderList, comma, orderMember);
      // ORDER BY takes only column names and not expressions.
      orderMember.Rule = Id + orderDirOpt;
      orderDirOpt.Rule = Empty | "ASC" | "DESC";

      exprList.Rule = MakePlusRule(exprList, comma, expression);
      // binExpr is recursive on both sides and therefore ambiguous; the precedence registered
      // below decides how it groups.
      expression.Rule = term | unExpr | binExpr;
      term.Rule = Id | stringLit | number | NULL | funCall | tuple;
      tuple.Rule = "(" + exprList + ")";
      // A unary operator applies to a single term, so -a + b negates only a.
      unExpr.Rule = unOp + term;
      unOp.Rule = NOT | "+" | "-" | "~";
      binExpr.Rule = expression + binOp + expression;
      // The two-word alternatives NOT LIKE, NOT IN and IS NOT each sit in binOp as a single
      // operator.
      binOp.Rule = ToTerm("+") | "-" | "*" | "/" | "%" | "&" | "|" | "^" | "="
        | ">" | "<" | ">=" | "<=" | "<>" | "!=" | "!<" | "!>"
        | AND | OR | "LIKE" | NOT + "LIKE" | "IN" | NOT + "IN" | "IS" | ToTerm("IS") + NOT;

      // A higher level binds tighter, so a + b * c groups as a + (b * c), and a OR b AND c groups
      // as a OR (b AND c).
      RegisterOperators(10, "*", "/", "%");
      RegisterOperators(9, "+", "-");
      RegisterOperators(8, "=", ">", "<", ">=", "<=", "<>", "!=", "!<", "!>", "LIKE", "IN", "IS");
      RegisterOperators(7, "^", "&", "|");
      RegisterOperators(6, NOT);
      RegisterOperators(5, AND);
      RegisterOperators(4, OR);

      // Punctuation tokens are dropped from the tree.
      MarkPunctuation(",", "(", ")", ";");
      // These optional nodes are removed entirely, so an alias appears without its AS.
      MarkPunctuation(asOpt, semiOpt);
      // A transient node is replaced by its child, so a createTableStmt, for example, sits
      // directly under stmtList.
      MarkTransient(stmt, stmtLine, term, expression, unOp, tuple, aliasOpt);
      // binOp takes the precedence of the operator token it wraps; without this flag the
      // registered levels would not resolve binExpr.
      binOp.SetFlag(TermFlags.InheritPrecedence);
    }
  }
}
