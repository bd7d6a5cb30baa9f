/*
 * Deploys a local folder tree to a CRM organization as web resources. Main checks the five
 * arguments, fills the chosen environment's connection template with the credentials, and passes
 * the folder to UploadApp under a prefixed root path. UploadApp handles each file at a level
 * before recursing into subfolders. A file is created with a type from TYPES_MAP when no resource
 * has its derived name, or updated when its Base64 content differs. Each created or changed
 * resource is published on its own through PublishWebResource.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Client;
using Microsoft.Xrm.Client.Services;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace FrontAppDeployTool
{
    // "FrontAppDeployTool.exe dev|perf|release app username password folder-path"
    public class Program
    {
        /// <summary>
        /// Keys are the accepted values of the first argument; in each template string.Format puts
        /// the user name in {0} and the password in {1}.
        /// </summary>
        private static IReadOnlyDictionary<string, string> connectionsMap = new Dictionary<string, string>()
        {
            // DEV
            { "dev",  "Server=https://dev.crm.example; Username={0}; Password={1}; ServiceConfigurationInstanceMode=PerInstance;" },
            { "perf",   "Server=https://perf.crm.example; Username={0}; Password={1}; ServiceConfigurationInstanceMode=PerInstance;" },
            { "release",  "Server=https://release.crm.example; Username={0}; Password={1}; ServiceConfigurationInstanceMode=PerInstance;" }
        };

        /// <summary>
        /// Maps an extension, dot included, to the webresourcetype option value set on creation;
        /// keys are matched case-sensitively, so ".PNG" is not found and that file is reported as
        /// unsupported.
        /// </summary>
        private static IReadOnlyDictionary<string, int> TYPES_MAP = new Dictionary<string, int>()
        {
            { ".html", 1 },
            { ".css",  2 },
            { ".js",   3 },
            { ".map",  3 },
            { ".json", 3 },
            { ".xml",  4 },
            { ".png",  5 },
            { ".jpg",  6 },
            { ".jpeg", 6 },
            { ".gif",  7 },
            { ".xap",  8 },
            { ".xsl",  9 },
            { ".ico", 10 },
            { ".svg",  4 },
            { ".bcmap",3 },
            { ".ttf",  3 },
            { ".woff", 3 },
            { ".eot" , 3 }

        };
        public static void Main(string[] args)
        {
            // The five arguments must be, in order: environment, app, user name, password and
            // folder path.
            if (args == null || args.Length != 5)
            {
                Console.WriteLine("Invalid arguments!");

                return;
            }

            var enviroment = args[0];
            var app = args[1];
            var userName = args[2];
            var password = args[3];
            var folderPath = args[4];

            // An unknown environment ends the run before any connection is attempted.
            if (string.IsNullOrWhiteSpace(enviroment) || !connectionsMap.ContainsKey(enviroment))
            {
                Console.WriteLine("Invalid enviroment '" + enviroment + "', allowed values: " + string.Join(",", connectionsMap.Keys));

                return;
            }

            Console.Write("Connectiong to CRM...");
            var crmService =
                new OrganizationService(
                    CrmConnection.Parse(string.Format(connectionsMap[enviroment], userName, password)));
            Console.WriteLine("DONE");

            var stopWatch = new Stopwatch();
            stopWatch.Start();


            Console.WriteLine("Deploy to CRM");
            Console.WriteLine();

            // The root path is the fixed prefix plus the app name, so app "sales" gives
            // "melsavel_/sales"; the app name also prefixes every display name.
            UploadApp(crmService, folderPath, "melsavel_/" + app, app);

            Console.WriteLine();
            Console.WriteLine("DONE");

            stopWatch.Stop();

            Console.WriteLine(string.Format("{0} seconds", stopWatch.Elapsed.TotalSeconds));
            // Waits for a key so the console output stays visible.
            Console.ReadKey();
        }

        /// <summary>
        /// The caller builds parentPath already converted, and each subfolder extends it by one
        /// segment.
        /// </summary>
        private static void UploadApp(IOrganizationService crmService, string folder, string parentPath, string app)
        {
            // Upload files
            var files = Directory.GetFiles(folder);

            foreach (var file in files)
            {
                // Reference to file in CRM
                var fileNameInCrm = (parentPath + '/' + Path.GetFileName(file)).Replace("-", "_");
                var fileDisplayNameInCrm = (app + "_" + Path.GetFileName(file)).Replace("-", "_");

                var query = new QueryExpression
                {
                    EntityName = "webresource",
                    ColumnSet = new ColumnSet("content")
                };
                query.Criteria.Conditions.Add(new ConditionExpression("name", ConditionOperator.Equal, fileNameInCrm));

                // SingleOrDefault returns null when no resource has this name and throws when more
                // than one does, which stops the whole run.
                var fileInCrm = crmService.RetrieveMultiple(query).Entities.SingleOrDefault();

                if (fileInCrm == null)
                {
                    // The extension is taken from the converted name; a file without an extension
                    // yields an empty string, which is not in the map.
                    var extension = Path.GetExtension(fileNameInCrm);
                    if (!TYPES_MAP.ContainsKey(extension))
                    {
                        Console.WriteLine(fileNameInCrm + " not supported!");
                    }
                    else
                    {
                        //create file
                        var entity = new Entity("webresource")
                        {
                            Attributes =
                            {
                                {"name", fileNameInCrm},
                                {"displayname", fileDisplayNameInCrm},
                                {"content", GetEncodedFileContents(file)},
                                {"webresourcetype", new OptionSetValue(TYPES_MAP[extension]) }
                            }
                        };

                        entity.Id = crmService.Create(entity);
                        PublishWebResource(crmService, entity.Id);

                        Console.WriteLine(fileNameInCrm + " created!");
                    }

                    // New or unsupported files skip the content comparison below; unsupported ones
                    // are only reported.
                    continue;
                }
                var fileContent = GetEncodedFileContents(file);

                // The local bytes are encoded to Base64 and compared ordinally with the stored
                // content string; any difference triggers an update and a publish.
                if (!string.Equals(fileInCrm.GetAttributeValue<string>("content"), fileContent))
                {
                    // Update
                    crmService.Update(new Entity("webresource", fileInCrm.Id)
                    {
                        Attributes =
                        {
                            {
                                "content",
                                fileContent
                            }
                        }
                    });

                    PublishWebResource(crmService, fileInCrm.Id);

                    Console.WriteLine(fileNameInCrm + " updated!");
                }
                else
                {
                    Console.WriteLine(fileNameInCrm + " up to date.");
                }
            }

            // Upload sub-folders
            var folders = Directory.GetDirectories(folder);

            foreach (var fldr in folders)
            {
                // Each subfolder name is appended to the converted parent path with hyphens
                // replaced, so nested names follow the same rule as file names.
                UploadApp(crmService, fldr, (parentPath + '/' + Path.GetFileName(fldr)).Replace("-", "_"), app);
            }
        }

        // Publish only a specific web resource
        private static void PublishWebResource(IOrganizationService crmService, Guid id)
        {
            // The XML names a single resource by its Guid, so the request publishes only that
            // resource.
            var parameterXml =
                string.Format(
                    "<importexportxml><webresources><webresource>{0}</webresource></webresources></importexportxml>",
                    id);

            var publishRequest = new PublishXmlRequest
            {
                ParameterXml = parameterXml
            };
            crmService.Execute(publishRequest);
        }

        // Helper function creating an encoded string from a file
        private static string GetEncodedFileContents(string file)
        {
            var fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
            var fileBytes = new byte[fileStream.Length];

            fileStream.Read(fileBytes, 0, (int)fileStream.Length);
            fileStream.Close();
            return Convert.ToBase64String(fileBytes, 0, fileBytes.Length);
        }
    }
}
