/*
 * Assigns running numbers to records handled by a Dataverse plugin, keeping one counter per entity
 * in pm_autonumber settings records keyed by pm_entityname. Execute reads the Target entity,
 * stores its logical name and prefix in thread-static fields, then finds its settings record. When
 * one exists, UpdateEntity locks it, re-reads the counter, formats the number and saves the
 * advanced counter. When none exists, it creates one starting at 1 and hands out 0001. Numbers are
 * prefix, separator and a four-digit padded counter, falling back to "PORD" and "-".
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace AutoNumber
{
    public class AutoNumber : IPlugin
    {
        /// <summary>
        /// These are set on each Execute and read later by UpdateEntity. The server shares one
        /// instance between calls on several threads, so each thread keeps its own values.
        /// </summary>
        [ThreadStatic] static string EntityName;
        [ThreadStatic] static string EntityPrefix;
        /// <summary>
        /// Runs the steps in a fixed order: the fields are set first because UpdateEntity reads
        /// EntityPrefix instead of taking it as a parameter.
        /// </summary>
        public void Execute(IServiceProvider serviceProvider)
        {
            IPluginExecutionContext context = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            IOrganizationServiceFactory serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            IOrganizationService service = serviceFactory.CreateOrganizationService(context.UserId);

            // Calls nested deeper than two levels do nothing, so no number or counter change
            // happens there.
            if (context.Depth <= 2)
            {
                if (context.InputParameters.Contains("Target") && context.InputParameters["Target"] is Entity)
                {
                    Entity entity = context.InputParameters["Target"] as Entity;
                    EntityName = entity.LogicalName;
                    // Non-null only for pm_purchaseorder targets whose first settings record has a
                    // pm_prefix value.
                    EntityPrefix = GetPrefix(EntityName, service);

                    string attributeToUpdate = string.Empty;

                    // Other entities keep an empty attribute name, so UpdateEntity still advances
                    // their counter but writes no number on the target.
                    if (EntityName == "pm_purchaseorder")
                        attributeToUpdate = "pm_purchaseordernumber";

                    DataCollection<Entity> all = GetAllAutoNumbers(service, EntityName);
                    if (all != null)
                    {
                        int count = 0;
                        foreach (Entity item in all)
                        {
                            // The first record whose name matches exactly is used and the rest are
                            // ignored; returning here skips the creation code below.
                            if (item.Attributes["pm_entityname"].ToString() == EntityName)
                            {
                                UpdateEntity(item, entity, service, attributeToUpdate);
                                return;
                            }
                            count++;
                        }
                        // Reached only when records came back but none matched by exact string
                        // comparison; count is then the number passed over.
                        if (count > 0)
                        {
                            Entity autoNumber = new Entity();
                            autoNumber.LogicalName = "pm_autonumber";
                            autoNumber.Attributes["pm_entityname"] = EntityName;
                            autoNumber.Attributes["pm_name"] = EntityName;
                            autoNumber.Attributes["pm_prefix"] = EntityPrefix;
                            autoNumber.Attributes["pm_uniquenumber"] = 1;
                            autoNumber.Attributes["pm_beginnumber"] = 1;
                            autoNumber.Attributes["pm_seperator"] = "-";
                            service.Create(autoNumber);
                            entity.Attributes["pm_purchaseordernumber"] = EntityPrefix + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + "0001";
                        }
                    }
                    else
                    {
                        // No settings record exists yet, so one is created and marked auto. Its
                        // counter of 1 is the last number handed out, which is why this call gives
                        // 0001 and the next UpdateEntity call raises it to 2.
                        Entity autoNumber = new Entity();
                        autoNumber.LogicalName = "pm_autonumber";
                        autoNumber.Attributes["pm_entityname"] = EntityName;
                        autoNumber.Attributes["pm_name"] = EntityName;
                        autoNumber.Attributes["pm_prefix"] = EntityPrefix;
                        autoNumber.Attributes["pm_uniquenumber"] = 1;
                        autoNumber.Attributes["pm_beginnumber"] = 1;
                        autoNumber.Attributes["pm_seperator"] = "-";
                        autoNumber.Attributes["pm_isauto"] = true;
                        service.Create(autoNumber);
                        if (attributeToUpdate != string.Empty)
                        {
                            // When no settings record was found, GetPrefix found none either, so
                            // this usually yields "PORD-0001".
                            if (EntityPrefix != null)
                                entity.Attributes[attributeToUpdate] = EntityPrefix + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + "0001";
                            else
                                entity.Attributes[attributeToUpdate] = "PORD" + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + "0001";
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Uses EntityPrefix from the last Execute on the same thread. Called any other way, it
        /// sees that thread's previous prefix or null.
        /// </summary>
        public void UpdateEntity(Entity autoNumber, Entity purchaseorder, IOrganizationService service, string attributeToUpdate)
        {
            // Writing the settings record first locks it in the server's transaction until this
            // record is saved, so a create at the same time waits here and then reads the raised
            // counter.
            service.Update(new Entity(autoNumber.LogicalName, autoNumber.Id) { ["pm_entityname"] = autoNumber["pm_entityname"] });
            // Re-read after the lock so the counter reflects any concurrent create that has
            // already committed.
            autoNumber = service.Retrieve(autoNumber.LogicalName, autoNumber.Id, new ColumnSet(true));

            // A missing column reads as 0, the SDK default for int.
            int beginNumber = autoNumber.GetAttributeValue<int>("pm_beginnumber");
            int uniqueNumber = autoNumber.GetAttributeValue<int>("pm_uniquenumber");

            // A manual record whose counter still equals its begin number hands out the begin
            // number and then advances the counter. A record without pm_isauto reads as manual.
            if (beginNumber == uniqueNumber && !autoNumber.GetAttributeValue<bool>("pm_isauto"))
            {
                // Example: begin 5 and counter 5 give "0005", and the counter is saved as 6.
                string number = GetUniqueNumber(beginNumber);
                autoNumber.Attributes["pm_uniquenumber"] = uniqueNumber + 1;
                // Sends every retrieved column back, not just the counter. The counter advances
                // even when no number is written on the target.
                service.Update(autoNumber);
                if (attributeToUpdate != string.Empty)
                {
                    if (EntityPrefix != null)
                        purchaseorder.Attributes[attributeToUpdate] = EntityPrefix + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + number;
                    else
                        purchaseorder.Attributes[attributeToUpdate] = "PORD" + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + number;
                }
            }
            else
            {

                // Manual records store the next number to hand out, auto records the last one.
                // Example: auto counter 1 gives "0002" and stores 2; manual counter 6 gives "0006"
                // and stores 7.
                int unique = autoNumber.GetAttributeValue<int>("pm_uniquenumber");
                string number = "";
                if (autoNumber.GetAttributeValue<bool>("pm_isauto"))
                {
                    unique = unique + 1;
                    number = GetUniqueNumber(unique);
                }
                else
                    number = GetUniqueNumber(unique);

                if (attributeToUpdate != string.Empty)
                {
                    if (EntityPrefix != null)
                        purchaseorder.Attributes[attributeToUpdate] = EntityPrefix + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + number;
                    else
                        purchaseorder.Attributes[attributeToUpdate] = "PORD" + (autoNumber.Contains("pm_seperator") ? autoNumber.GetAttributeValue<string>("pm_seperator") : "-") + number;
                }
                if (autoNumber.GetAttributeValue<bool>("pm_isauto"))
                    autoNumber.Attributes["pm_uniquenumber"] = unique;
                else
                    autoNumber.Attributes["pm_uniquenumber"] = unique + 1;
                // Saved after the number is set on the target, still inside the lock taken at the
                // start.
                service.Update(autoNumber);
            }
        }
        /// <summary>
        /// Only pm_purchaseorder looks up a prefix; every other entity gets null, which the number
        /// builders replace with "PORD".
        /// </summary>
        public string GetPrefix(string entityName, IOrganizationService service)
        {
            if (entityName == "pm_purchaseorder")
            {
                DataCollection<Entity> autoNumbers = GetAllAutoNumbers(service, entityName);
                if (autoNumbers != null)
                {
                    // Indexing is safe because a non-null result holds at least one record. With
                    // several records, the first one returned decides the prefix.
                    if (autoNumbers[0].Attributes.Contains("pm_prefix"))
                        return autoNumbers[0]["pm_prefix"].ToString();
                    else
                        return null;
                }
                else
                    return null;
            }
            else
                return null;
        }
        /// <summary>
        /// Left-pads to four digits: 7 gives "0007", 42 gives "0042", and 12345 stays "12345".
        /// </summary>
        public string GetUniqueNumber(int num)
        {
            if (num < 10)
                return "000" + num;
            else if (num >= 10 && num < 100)
                return "00" + num;
            else if (num >= 100 && num < 1000)
                return "0" + num;
            else
                return num.ToString();
        }
        /// <summary>
        /// Returns null instead of an empty collection, so callers test for null. GetPrefix relies
        /// on this before reading element 0.
        /// </summary>
        public DataCollection<Entity> GetAllAutoNumbers(IOrganizationService service, string entityName)
        {
            QueryExpression baseQuery = new QueryExpression();
            baseQuery.EntityName = "pm_autonumber";
            // All columns are fetched because UpdateEntity and GetPrefix read the prefix,
            // separator, counters and pm_isauto from these rows.
            baseQuery.ColumnSet = new ColumnSet(true);
            ConditionExpression condition = new ConditionExpression("pm_entityname", ConditionOperator.Equal, entityName);
            FilterExpression filter = new FilterExpression();
            filter.Conditions.Add(condition);
            baseQuery.Criteria = filter;
            EntityCollection entityCollection = service.RetrieveMultiple(baseQuery);
            if (entityCollection.Entities.Count != 0)
            {
                return entityCollection.Entities;
            }
            return null;
        }
    }
}
