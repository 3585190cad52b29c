/*
 * Pairs a temp table name with the SQL that creates it; the drop template adds the # prefix
 * itself.
 */
namespace Wellato.PromptLib
{
    public class TempTableConfiguration
    {
        public const string c_TableDrop = "IF OBJECT_ID('tempdb..#{0}') IS NOT NULL drop table #{0};";

        public string TableName { get; set; }
        public string Query { get; set; }
    }
}
