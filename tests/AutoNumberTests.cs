/*
 * Tests the AutoNumber plug-in by running it as a pre-operation Create against the in-memory
 * store. xUnit makes a new instance for each test, so every test starts with an empty store.
 * Numbers come from a settings record per entity in pm_autonumber, which the tests add themselves
 * or let the plug-in create, and whose counter they read back. TwoAtOnce runs a second create in
 * the middle of one, so a test can check that interleaved creates get distinct numbers.
 */
using System;
using System.Threading;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Stubs;
using Xunit;

namespace AutoNumber.Tests
{
    public class AutoNumberTests
    {
        readonly AutoNumber plugin = new AutoNumber();
        readonly TwoAtOnce service = new TwoAtOnce();

        // After the given number of queries, runs another create to its end on a second thread, as
        // a create at the same time on the server.
        class TwoAtOnce : OrganizationService, IOrganizationService
        {
            public int Queries;
            public Action Other;

            /// <summary>
            /// This method hides the base one with new, and the class re-declares
            /// IOrganizationService, so calls the plug-in makes through the interface reach this
            /// override.
            /// </summary>
            public new EntityCollection RetrieveMultiple(QueryBase query)
            {
                EntityCollection result = base.RetrieveMultiple(query);
                // Queries starts at 0, so by default the count goes to -1 and never hits 0, and no
                // other create runs.
                if (--Queries == 0)
                {
                    Thread other = new Thread(() => Other());
                    other.Start();
                    // Join lets the other create finish completely before this query returns, so
                    // the outer create continues with results that are already out of date.
                    other.Join();
                }
                return result;
            }
        }

        // Runs the plug-in as the server does on Create, pre-operation, and returns the Target.
        object Create(object target, int depth = 1)
        {
            // Stage 20 is pre-operation, so the target itself is never stored; only the settings
            // records reach the service.
            PluginExecutionContext context = new PluginExecutionContext { MessageName = "Create", Stage = 20, Depth = depth, PrimaryEntityName = "pm_purchaseorder" };
            context.InputParameters["Target"] = target;
            plugin.Execute(new ServiceProvider(context, service));
            return target;
        }

        string Order()
        {
            return ((Entity)Create(new Entity("pm_purchaseorder"))).GetAttributeValue<string>("pm_purchaseordernumber");
        }

        Entity Settings(string entityName)
        {
            // Also checks that exactly one settings record exists for the entity.
            return Assert.Single(plugin.GetAllAutoNumbers(service, entityName));
        }

        /// <summary>
        /// A null argument leaves that attribute out of the stored record, because the stub's
        /// Create drops null values; this is how the null case below gets a record with no
        /// pm_isauto.
        /// </summary>
        void AddSettings(bool? isAuto, int beginNumber, int uniqueNumber, string prefix = null, string seperator = null)
        {
            Entity settings = new Entity("pm_autonumber");
            settings["pm_entityname"] = "pm_purchaseorder";
            settings["pm_isauto"] = isAuto;
            settings["pm_beginnumber"] = beginNumber;
            settings["pm_uniquenumber"] = uniqueNumber;
            settings["pm_prefix"] = prefix;
            settings["pm_seperator"] = seperator;
            service.Create(settings);
        }

        [Fact]
        public void FirstOrderMakesTheSettingsRecord()
        {
            // On an empty store, the plug-in creates the settings record itself, with counter 1,
            // prefix PORD and separator "-".
            Assert.Equal("PORD-0001", Order());
            Entity settings = Settings("pm_purchaseorder");
            Assert.True(settings.GetAttributeValue<bool>("pm_isauto"));
            Assert.Equal(1, settings.GetAttributeValue<int>("pm_uniquenumber"));
            Assert.Equal("-", settings.GetAttributeValue<string>("pm_seperator"));
        }

        [Fact]
        public void NextOrdersCountOn()
        {
            Order();
            Assert.Equal("PORD-0002", Order());
            Assert.Equal("PORD-0003", Order());
            Assert.Equal(3, Settings("pm_purchaseorder").GetAttributeValue<int>("pm_uniquenumber"));

            // An account, and then another order, created while an order is being numbered.
            service.Queries = 1;
            service.Other = () => Create(new Entity("account"));
            // An account created after the first query uses its own counter, so the order still
            // gets 0004.
            Assert.Equal("PORD-0004", Order());
            service.Queries = 2;
            string other = null;
            service.Other = () => other = Order();
            // The interleaved order runs after this one's second query and takes 0005. This one
            // must then end with 0006 rather than repeat 0005.
            Assert.Equal("PORD-0006", Order());
            Assert.Equal("PORD-0005", other);
            Assert.Equal(6, Settings("pm_purchaseorder").GetAttributeValue<int>("pm_uniquenumber"));
        }

        [Fact]
        public void AutomaticRecordRaisesItsCounterAndUsesItsPrefix()
        {
            AddSettings(true, 1, 5, "PO", "/");
            // The counter 5 is raised to 6 and joined with the prefix PO and the separator "/",
            // giving PO/0006.
            Assert.Equal("PO/0006", Order());
            Assert.Equal(6, Settings("pm_purchaseorder").GetAttributeValue<int>("pm_uniquenumber"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(null)]
        public void ManualRecordStartsAtItsBeginNumber(bool? isAuto)
        {
            AddSettings(isAuto, 100, 100);
            // A manual record gives its begin number 100 first and leaves the counter at 101. The
            // next order takes 101 and leaves 102.
            Assert.Equal("PORD-0100", Order());
            Assert.Equal(101, Settings("pm_purchaseorder").GetAttributeValue<int>("pm_uniquenumber"));
            Assert.Equal("PORD-0101", Order());
            Assert.Equal(102, Settings("pm_purchaseorder").GetAttributeValue<int>("pm_uniquenumber"));
        }

        [Fact]
        public void OtherEntityKeepsACounterButGetsNoNumber()
        {
            Entity account = (Entity)Create(new Entity("account"));
            // The account target is left unchanged, yet a settings record with counter 1 is
            // created for it.
            Assert.Empty(account.Attributes);
            Assert.Equal(1, Settings("account").GetAttributeValue<int>("pm_uniquenumber"));
            Create(new Entity("account"));
            Assert.Equal(2, Settings("account").GetAttributeValue<int>("pm_uniquenumber"));
        }

        [Fact]
        public void DeepCallsAndTargetsThatAreNoRecordAreSkipped()
        {
            // At depth 3 nothing is written. A target that is an EntityReference leaves no
            // settings record, so GetAllAutoNumbers gives null.
            Assert.Empty(((Entity)Create(new Entity("pm_purchaseorder"), 3)).Attributes);
            Create(new EntityReference("pm_purchaseorder", Guid.NewGuid()));
            Assert.Null(plugin.GetAllAutoNumbers(service, "pm_purchaseorder"));
        }

        [Theory]
        [InlineData(7, "0007")]
        [InlineData(42, "0042")]
        [InlineData(999, "0999")]
        [InlineData(12345, "12345")]
        public void UniqueNumberIsPaddedToFourDigits(int number, string expected)
        {
            // Numbers under four digits get leading zeros, as in 7 to 0007, and longer numbers are
            // kept whole.
            Assert.Equal(expected, plugin.GetUniqueNumber(number));
        }
    }
}
