/*
 * Runs Program.Main end to end and checks the lines it prints to Console. One test covers refused
 * argument lists. The other deploys a temporary folder three times and expects files to be
 * created, then left up to date, then updated only where their content changed. It then reads the
 * script's record back through an OrganizationService for dev.crm.example.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace FrontAppDeployTool.Tests
{
    // One class, so the tests that redirect Console never run in parallel.
    public class ProgramTests
    {
        /// <summary>
        /// Swaps Console.Out for a StringWriter to capture Main's output, and the finally restores
        /// the old writer even if Main throws.
        /// </summary>
        private static string Run(params string[] args)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }

        [Fact]
        public void RejectsBadInvocation()
        {
            // Four arguments give the generic error, while with five the environment check is
            // case-sensitive and refuses DEV.
            Assert.Equal("Invalid arguments!" + Environment.NewLine, Run("dev", "app", "user", "secret"));
            Assert.Equal("Invalid enviroment 'DEV', allowed values: dev,perf,release" + Environment.NewLine, Run("DEV", "a", "b", "c", "d"));
        }

        [Fact]
        public void DeploysFolder()
        {
            // A fresh app name keeps this run clear of records that the file store kept from
            // earlier runs.
            var app = "app" + Guid.NewGuid().ToString("N");
            var folder = Path.Combine(Path.GetTempPath(), app);
            var scriptFile = Path.Combine(folder, "my-lib", "app-main.js");
            Directory.CreateDirectory(Path.GetDirectoryName(scriptFile));
            File.WriteAllText(Path.Combine(folder, "index.html"), "<html></html>");
            File.WriteAllText(scriptFile, "var a = 1;");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
            // Names gain melsavel_/ and the app name, and hyphens in the path become underscores.
            var html = "melsavel_/" + app + "/index.html";
            var script = "melsavel_/" + app + "/my_lib/app_main.js";

            var first = Run("dev", app, "user", "secret", folder);
            Assert.Contains(html + " created!", first);
            Assert.Contains(script + " created!", first);
            Assert.Contains("melsavel_/" + app + "/notes.txt not supported!", first);

            var second = Run("dev", app, "user", "secret", folder);
            Assert.Contains(html + " up to date.", second);
            Assert.Contains(script + " up to date.", second);

            File.WriteAllText(scriptFile, "var a = 2;");
            var third = Run("dev", app, "user", "secret", folder);
            Assert.Contains(html + " up to date.", third);
            Assert.Contains(script + " updated!", third);

            var query = new QueryExpression { EntityName = "webresource", ColumnSet = new ColumnSet("webresourcetype", "publishedcontent") };
            query.Criteria.Conditions.Add(new ConditionExpression("name", ConditionOperator.Equal, script));
            var record = new OrganizationService(CrmConnection.Parse("Server=https://dev.crm.example;")).RetrieveMultiple(query).Entities.Single();
            // Option value 3 marks a script, and the published content must match the base64 of
            // the edited file.
            Assert.Equal(3, record.GetAttributeValue<OptionSetValue>("webresourcetype").Value);
            Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(scriptFile)), record.GetAttributeValue<string>("publishedcontent"));
            Directory.Delete(folder, true);
        }
    }
}
