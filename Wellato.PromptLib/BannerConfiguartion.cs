/*
 * Assembles one SQL batch from banner definitions: temp tables named by any banner are dropped,
 * created, then dropped again around a single select that returns one column per banner, named by
 * its PK_Banner and ordered by Priority.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellato.PromptLib
{
    public class BannerConfiguartion
    {
        public int PK_Banner { get; set; }
        public int Fk_group { get; set; }
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Html { get; set; }
        public string Sql { get; set; }
        public string TempTableName { get; set; }
        public string Color { get; set; }
        public string ToolTip { get; set; }
        public int Priority { get; set; }

        public static string AssembleQuery(List<BannerConfiguartion> configs, List<TempTableConfiguration> tempConfiguration)
        {
            string format = "select {0}";
            // Each banner's Sql is wrapped as a subquery, so Sql "select count(*) from #a" with
            // PK_Banner 5 yields "(select count(*) from #a) as '5'".
            string columnFormat = "({0}) as '{1}'";

            /**Create Temp Tables*/
            var tempTablesToCreate = tempConfiguration.Where(c => configs.Any(b => b.TempTableName == c.TableName)).ToList();
            string dropTables = string.Join(Environment.NewLine, tempTablesToCreate.Select(c => string.Format(TempTableConfiguration.c_TableDrop, c.TableName)));
            // Each stored query names its table through the @@tmptable placeholder.
            string createTables = string.Join(Environment.NewLine, tempTablesToCreate.Select(c => c.Query.Replace("@@tmptable", c.TableName)));

            /**Banner Counts*/
            string bannerCounts = string.Format(format, string.Join(",", configs.OrderBy(config => config.Priority).Select(config => string.Format(columnFormat, config.Sql, config.PK_Banner))));

            // The first drops clear tables left over from an earlier run, so the creates can
            // succeed.
            return string.Join(Environment.NewLine, dropTables, createTables, bannerCounts, dropTables);
        }

    }
}
