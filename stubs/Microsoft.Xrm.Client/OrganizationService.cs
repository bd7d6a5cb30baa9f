// Stand-in for Microsoft.Xrm.Client's OrganizationService: a plain CRM organization for the
// connection's Server. It keeps the records in crm-standin/<server host>.xml under the temp
// folder, opens no network connection and lets in any username and password.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Client.Services
{
    /// <summary>
    /// Every condition is tested as equality with its first value, whatever its operator, whereas
    /// the real service applies each ConditionOperator.
    /// </summary>
    public class OrganizationService : IOrganizationService
    {
        private readonly string storePath;
        private readonly EntityCollection records = new EntityCollection();
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(EntityCollection));

        public OrganizationService(CrmConnection connection)
        {
            storePath = Path.Combine(Path.GetTempPath(), "crm-standin", connection.Server.Host + ".xml");
            if (File.Exists(storePath))
            {
                using (var stream = File.OpenRead(storePath))
                {
                    records = (EntityCollection)serializer.ReadObject(stream);
                }
            }
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = (QueryExpression)query;
            var result = new EntityCollection { EntityName = expression.EntityName };
            var matches = records.Entities.Where(e => e.LogicalName == expression.EntityName
                && expression.Criteria.Conditions.All(c => Equals(e.GetAttributeValue<object>(c.AttributeName), c.Values[0])));

            foreach (var record in matches)
            {
                var entity = new Entity(record.LogicalName, record.Id);
                foreach (var attribute in record.Attributes.Where(a => expression.ColumnSet.AllColumns || expression.ColumnSet.Columns.Contains(a.Key)))
                {
                    entity[attribute.Key] = attribute.Value;
                }
                result.Entities.Add(entity);
            }

            return result;
        }

        public Guid Create(Entity entity)
        {
            // A new id is always assigned, even when the entity already carries one, whereas the
            // real service keeps an id the caller sets.
            var record = new Entity(entity.LogicalName, Guid.NewGuid());
            record.Attributes.AddRange(entity.Attributes);
            records.Entities.Add(record);
            Save();

            return record.Id;
        }

        public void Update(Entity entity)
        {
            var record = Find(entity.Id);
            foreach (var attribute in entity.Attributes)
            {
                record[attribute.Key] = attribute.Value;
            }
            Save();
        }

        // Only PublishXmlRequest is served: it stores the present content of each listed web
        // resource as its published content.
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var publish = request as PublishXmlRequest;
            if (publish == null)
            {
                throw new NotSupportedException(request.RequestName);
            }

            foreach (var element in XDocument.Parse(publish.ParameterXml).Descendants("webresource"))
            {
                var record = Find(Guid.Parse(element.Value));
                record["publishedcontent"] = record.GetAttributeValue<string>("content");
            }
            Save();

            return new PublishXmlResponse();
        }

        /// <summary>
        /// Retrieve, Delete, Associate and Disassociate only throw here, whereas the real service
        /// carries them out.
        /// </summary>
        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet) { throw new NotSupportedException(); }

        public void Delete(string entityName, Guid id) { throw new NotSupportedException(); }

        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotSupportedException(); }

        private Entity Find(Guid id)
        {
            var record = records.Entities.SingleOrDefault(e => e.Id == id);
            if (record == null)
            {
                throw new InvalidOperationException("The organization holds no record " + id + ".");
            }

            return record;
        }

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(storePath));
            using (var stream = File.Create(storePath))
            {
                serializer.WriteObject(stream, records);
            }
        }
    }
}
