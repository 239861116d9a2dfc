// Stand-in for the CRM server: an in-memory organization service, the server's database as the
// plug-in sees it. Only the members the plug-in calls work; the others throw.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Stubs
{
    public class OrganizationService : IOrganizationService
    {
        readonly List<Entity> records = new List<Entity>();

        public Guid Create(Entity entity)
        {
            Entity stored = new Entity(entity.LogicalName, Guid.NewGuid());
            Set(stored, entity);
            records.Add(stored);
            return stored.Id;
        }

        public void Update(Entity entity)
        {
            Set(records.Single(r => r.LogicalName == entity.LogicalName && r.Id == entity.Id), entity);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            QueryExpression expression = (QueryExpression)query;
            return new EntityCollection(records
                .Where(r => r.LogicalName == expression.EntityName && expression.Criteria.Conditions.All(c =>
                    c.Operator == ConditionOperator.Equal && r.Contains(c.AttributeName) && Equals(r[c.AttributeName], c.Values[0])))
                .Select(Copy)
                .ToList());
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Copy(records.Single(r => r.LogicalName == entityName && r.Id == id));
        }

        // The caller gets a copy, so its changes reach the store only through Update.
        static Entity Copy(Entity record)
        {
            Entity copy = new Entity(record.LogicalName, record.Id);
            Set(copy, record);
            return copy;
        }

        // As on the server, an attribute given as null is not kept.
        static void Set(Entity target, Entity source)
        {
            foreach (KeyValuePair<string, object> attribute in source.Attributes)
            {
                if (attribute.Value == null)
                    target.Attributes.Remove(attribute.Key);
                else
                    target.Attributes[attribute.Key] = attribute.Value;
            }
        }

        public void Delete(string entityName, Guid id) { throw new NotImplementedException(); }
        public OrganizationResponse Execute(OrganizationRequest request) { throw new NotImplementedException(); }
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotImplementedException(); }
        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities) { throw new NotImplementedException(); }
    }
}
