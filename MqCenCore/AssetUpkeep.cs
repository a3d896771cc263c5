/*
 * Keeps the assets and charges projects up to date: it computes warranty ends and straight-line
 * current values, moves assets to their unit's location, counts software installations per asset,
 * and turns due invoice readings into money transactions that wait for approval. Each writer
 * fetches only the columns it needs, then builds a fresh FieldValuesToSave collection per record
 * and saves it with Records.Update or Create. MoneyTransactionCollection holds state: Get, Exists
 * and Convert see only what the last Load or Load_BalanceOwing gathered, and before either call
 * its list is empty. MoneyTransactionMonitor links each reading to its new transaction, so a
 * reading it has handled is not picked up again on a later run.
 */
using CyneZo;
using MqUtilsNET;
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace MqCenCore
{
    /// <summary>The assets' warranty ends: their purchase date plus their warranty's months.</summary>
    public class WarrantyInfoUpdater
    {
        private readonly VNProject _assets;

        public WarrantyInfoUpdater(VNProject assets)
        {
            _assets = assets;
        }

        public void Update()
        {
            // Only assets with both a purchase date and warranty months are read; the rest keep
            // whatever expiration date they already have.
            var sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(Asset.DtsFields.Purchased);
            sql.AddCondition_IsNotNull(Asset.DtsFields.Warranty_Months);
            // Only the ID and the two source columns are fetched, which is all the loop needs.
            foreach (DataRow row in _assets.Records.Get(sql.WhereCondition, DBTable.DEFAULT_FLD_ID, Asset.DtsFields.Purchased.Name, Asset.DtsFields.Warranty_Months.Name).Rows)
            {
                // A new collection for each row keeps one asset's value from being saved onto the
                // next.
                FieldValueCollection values = _assets.FieldValuesToSave();
                // AddMonths clamps the day to the end of the target month, so a purchase on the
                // 31st plus one month lands on the last day of the next month.
                values.Add(Asset.DtsFields.Warranty_Expiration_Date, VNDataRow.GetD(row, Asset.DtsFields.Purchased.Name).AddMonths(VNDataRow.GetL(row, Asset.DtsFields.Warranty_Months.Name)));
                _assets.Records.Update(VNDataRow.GetL(row, DBTable.DEFAULT_FLD_ID), values);
            }
        }
    }

    /// <summary>
    /// The assets' current values, depreciated on a straight line from their cost at purchase to
    /// nothing at the end of their useful life.
    /// </summary>
    public class DepreciationCalculator
    {
        private readonly VNProject _assets;

        public DepreciationCalculator(MqCensusSessionCore session)
        {
            _assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
        }

        public void Calculate()
        {
            var sql = new SQLStatementBuilder();
            sql.AddCondition_IsNotNull(Asset.DtsFields.Purchased);
            sql.AddCondition_IsNotNull(Asset.DtsFields.Cost);
            // Requiring more than zero months keeps the division below from dividing by zero.
            sql.AddGTCondition(Asset.DtsFields.Useful_Life_Months.Name, 0);
            DataTable rows = _assets.Records.Get(sql.WhereCondition, DBTable.DEFAULT_FLD_ID, Asset.DtsFields.Purchased.Name, Asset.DtsFields.Cost.Name, Asset.DtsFields.Useful_Life_Months.Name);
            foreach (DataRow row in rows.Rows)
            {
                DateTime purchased = VNDataRow.GetD(row, Asset.DtsFields.Purchased.Name);
                // Counts calendar months and ignores the day: bought in November of one year and
                // run in February of the next gives 12 + 2 - 11 = 3. A purchase date in the future
                // gives 0.
                int monthsUsed = Math.Max(0, (DateTime.Today.Year - purchased.Year) * 12 + DateTime.Today.Month - purchased.Month);
                // The cast to decimal avoids integer division. At 3 of 36 months, 1 - 3/36 is
                // about 0.9167 left; past the useful life the fraction stays at 0 instead of going
                // negative.
                decimal left = Math.Max(0, 1 - (decimal)monthsUsed / VNDataRow.GetL(row, Asset.DtsFields.Useful_Life_Months.Name));
                FieldValueCollection values = _assets.FieldValuesToSave();
                // Cost 1200 with 0.9167 left gives 1100.00 after rounding to cents.
                values.Add(Asset.DtsFields.Current_Value, Math.Round(VNDataRow.GetC(row, Asset.DtsFields.Cost.Name) * left, 2));
                _assets.Records.Update(VNDataRow.GetL(row, DBTable.DEFAULT_FLD_ID), values);
            }
            // The count covers every asset selected, including those whose value did not change.
            MqEventLog.LogInformation("DepreciationCalculator: the current value of " + rows.Rows.Count + " assets");
        }
    }

    /// <summary>
    /// The organizational units of the assets (the choice list of their Organizational_Unit
    /// field); a unit with a location (nLocation) gives it to its assets.
    /// </summary>
    public class OrganizationalUnitCollection
    {
        private readonly VNProject _assets;

        public OrganizationalUnitCollection(MqCensusSessionCore session)
        {
            _assets = session.Projects.Get(VNProject.ProjTemplate.Assets);
        }

        public void ExecuteAssetMaintenanceTasks()
        {
            // The unit list is the choice table behind the Organizational_Unit field, so its
            // source table is queried directly, not through a project.
            ChoiceTable units = _assets.Fields.GetField(Asset.DtsFields.Organizational_Unit).ChoiceValues;
            var sql = new SQLStatementBuilder();
            sql.SelectAll(units.SourceTableName);
            // Units with no location are skipped, and their assets are left as they are.
            sql.AddCondition_IsNotNull("nLocation");
            foreach (DataRow unit in units.ChoicesDataStore.ExecuteQuery(sql).Tables[0].Rows)
            {
                int location = VNDataRow.GetL(unit, "nLocation");
                var assets = new SQLStatementBuilder();
                assets.AddEqualCondition(Asset.DtsFields.Organizational_Unit, VNDataRow.GetL(unit, "nID"));
                // Location needs its own IS NULL test because a comparison with NULL is never true
                // in SQL. The clause leaves out assets that already sit at the unit's location.
                assets.AndToAllWhere("(" + SQLStatementBuilder.BracketColumn(Asset.DtsFields.Location.Name) + " IS NULL OR "
                    + SQLStatementBuilder.BracketColumn(Asset.DtsFields.Location.Name) + "<>" + location + ")");
                int[] ids = _assets.Records.GetIDs(assets);
                FieldValueCollection values = _assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Location, location);
                // Every matching asset of the unit gets the same location in one update call.
                _assets.Records.Update(ids, values);
                // The count is logged even when it is zero.
                MqEventLog.LogInformation("OrganizationalUnitCollection: " + ids.Length + " assets of the unit " + VNDataRow.Get(unit, "tName") + " moved to its location");
            }
        }
    }

    /// <summary>A software installation that discovery found: a record of the Installations project.</summary>
    public static class SWInstallation
    {
        public static class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
            public static readonly DeclaredDtsField ComputerName = new DeclaredDtsField(2, "tComputerName");
            /// <summary>The software asset (a record of the assets project) the installation is of.</summary>
            public static readonly DeclaredDtsField Asset_Type = new DeclaredDtsField(3, "nAssetType");
        }
    }

    /// <summary>The software installations of the Installations project.</summary>
    public class SWInstallationsCollection
    {
        private readonly MqCensusSessionCore _session;

        /// <summary>With openProject the Installations project is opened first.</summary>
        public SWInstallationsCollection(MqCensusSessionCore session, bool openProject)
        {
            _session = session;
            if (openProject)
            {
                session.OpenProject(VNProject.ProjTemplate.Installations);
            }
        }

        /// <summary>
        /// Each software asset that installations meeting the condition are of is allocated once
        /// per installation (its Total_Allocated).
        /// </summary>
        public void ReconcileWithAssetInstances(string where)
        {
            VNProject assets = _session.Projects.Get(VNProject.ProjTemplate.Assets);
            // The where string is passed through as it stands, and only the asset type column is
            // fetched.
            DataTable installations = _session.Projects.Get(VNProject.ProjTemplate.Installations).Records.Get(where, SWInstallation.DtsFields.Asset_Type.Name);
            // Groups installations by the software asset they are of: three installations of asset
            // 12 set record 12's Total_Allocated to 3. Assets with no matching installation are
            // not written, so they keep their previous count.
            foreach (IGrouping<int, DataRow> software in installations.Rows.Cast<DataRow>().GroupBy(r => VNDataRow.GetL(r, SWInstallation.DtsFields.Asset_Type.Name)))
            {
                FieldValueCollection values = assets.FieldValuesToSave();
                values.Add(Asset.DtsFields.Total_Allocated, software.Count());
                // The group key is the asset record's ID.
                assets.Records.Update(software.Key, values);
            }
        }
    }

    /// <summary>A record of the Charges project: a money transaction (a charge to a person) or an invoice reading.</summary>
    public class MoneyTransaction
    {
        public enum RecordType
        {
            Money_Transaction = 1,
            Invoice_Reading = 2
        }

        public enum TransactionStatus
        {
            Pending_Approval = 1
        }

        public static class DtsFields
        {
            public static readonly DeclaredDtsField Name = new DeclaredDtsField(1, "tName");
            public static readonly DeclaredDtsField Record_Type = new DeclaredDtsField(2, "nRecordType");
            public static readonly DeclaredDtsField Person = new DeclaredDtsField(3, "nPerson");
            public static readonly DeclaredDtsField Amount = new DeclaredDtsField(4, "cAmount");
            public static readonly DeclaredDtsField Date = new DeclaredDtsField(5, "dDate");
            public static readonly DeclaredDtsField Status = new DeclaredDtsField(6, "nStatus");
            /// <summary>An invoice reading's money transaction.</summary>
            public static readonly DeclaredDtsField Money_Transaction = new DeclaredDtsField(7, "nMoneyTransaction");
            /// <summary>The approval action (of the Actions project) of a money transaction.</summary>
            public static readonly DeclaredDtsField Approval_Action = new DeclaredDtsField(8, "nApprovalAction");
            public static readonly DeclaredDtsField Amount_Paid = new DeclaredDtsField(9, "cAmountPaid");
        }

        public MoneyTransaction(DtsRecord record)
        {
            Record = record;
        }

        public DtsRecord Record { get; private set; }

        public int ID
        {
            get { return Record.ID; }
        }

        /// <summary>What is still owed: the amount less what was paid.</summary>
        public decimal Balance
        {
            // An amount of 100 with 40 paid leaves a balance of 60. The balance is negative when
            // more than the amount was paid.
            get { return Record.GetFieldValueC(DtsFields.Amount) - Record.GetFieldValueC(DtsFields.Amount_Paid); }
        }

        /// <summary>Records a payment of the charge; one of nothing or of more than the balance is refused.</summary>
        public bool ApplyPayment(VNProject charges, MoneyTransactionPayment payment)
        {
            // With a balance of 60, a payment of 60 is taken and 60.01 is refused, as is anything
            // zero or below.
            if (payment.Amount <= 0 || payment.Amount > Balance)
            {
                MqEventLog.LogWarning("MoneyTransaction.ApplyPayment: " + payment.Amount + " refused on charge " + ID + ", balance " + Balance);
                return false;
            }
            FieldValueCollection values = charges.FieldValuesToSave();
            // Payments add up: 40 already paid plus 60 gives 100, a balance of 0, so
            // Load_BalanceOwing then leaves this charge out.
            values.Add(DtsFields.Amount_Paid, Record.GetFieldValueC(DtsFields.Amount_Paid) + payment.Amount);
            return Record.Update(values);
        }
    }

    /// <summary>A payment of a charge, as the fines app sends it.</summary>
    public class MoneyTransactionPayment
    {
        public decimal Amount { get; private set; }

        public bool Convert(InTouchRequestResponseEntities.ChargeUpdateRequest request)
        {
            // Amount is set even when the result is false, so callers must check the returned flag
            // before using it.
            Amount = request.amount;
            return request.amount > 0;
        }
    }

    /// <summary>The money transactions of the Charges project.</summary>
    public class MoneyTransactionCollection
    {
        private readonly MqCensusSessionCore _session;
        private List<MoneyTransaction> _items = new List<MoneyTransaction>();

        public MoneyTransactionCollection(MqCensusSessionCore session)
        {
            _session = session;
        }

        public void Load()
        {
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(MoneyTransaction.DtsFields.Record_Type, (int)MoneyTransaction.RecordType.Money_Transaction);
            VNProject charges = _session.Projects.Get(VNProject.ProjTemplate.Charges);
            // Each transaction's record is fetched one at a time by its ID.
            _items = charges.Records.GetIDs(sql).Select(id => new MoneyTransaction(charges.Records.GetRecord(id))).ToList();
        }

        /// <summary>Those not paid in full.</summary>
        public void Load_BalanceOwing()
        {
            Load();
            // Keeps only positive balances, so both fully paid and overpaid charges are dropped.
            _items = _items.Where(t => t.Balance > 0).ToList();
        }

        public bool Exists(int id)
        {
            return Get(id) != null;
        }

        public MoneyTransaction Get(int id)
        {
            // A linear search of the loaded list, giving null for an ID that was not loaded.
            return _items.FirstOrDefault(t => t.ID == id);
        }

        /// <summary>The transactions as the fines app reads them (fineId, personId, description, amount, balance, date, typeId).</summary>
        public T Convert<T>()
        {
            // The anonymous objects go through a JArray so that any T shaped like a list of
            // objects with these property names can be filled.
            return JArray.FromObject(_items.Select(t => new
            {
                fineId = t.ID,
                personId = t.Record.GetFieldValueL(MoneyTransaction.DtsFields.Person),
                description = t.Record.GetFieldValueS(MoneyTransaction.DtsFields.Name),
                amount = t.Record.GetFieldValueC(MoneyTransaction.DtsFields.Amount),
                balance = t.Balance,
                date = t.Record.GetFieldValueD(MoneyTransaction.DtsFields.Date),
                typeId = t.Record.GetFieldValueL(VNAction.DtsFields.Charge_Type)
            })).ToObject<T>();
        }
    }

    /// <summary>Choices as the apps read them (id, name).</summary>
    public class ChoiceListConverter
    {
        public T Convert<T>(List<ChoiceValue> choices)
        {
            // The same JArray round trip as MoneyTransactionCollection.Convert, with only id and
            // name.
            return JArray.FromObject(choices.Select(c => new { id = c.ID, name = c.Name })).ToObject<T>();
        }
    }

    /// <summary>
    /// Turns the invoice readings of the Charges project into money transactions: a reading whose
    /// date has come and that has none becomes one (its person, amount and name), pending an
    /// approval action of the Actions project, which is queued to run.
    /// </summary>
    public class MoneyTransactionMonitor
    {
        public void Process(MqCensusSessionCore session)
        {
            VNProject charges = session.Projects.Get(VNProject.ProjTemplate.Charges);
            VNProject actions = session.Projects.Get(VNProject.ProjTemplate.Actions);
            var sql = new SQLStatementBuilder();
            sql.AddEqualCondition(MoneyTransaction.DtsFields.Record_Type, (int)MoneyTransaction.RecordType.Invoice_Reading);
            sql.AddCondition_IsNull(MoneyTransaction.DtsFields.Money_Transaction);
            // Only readings dated before now are due.
            sql.AddLTCondition(MoneyTransaction.DtsFields.Date.Name, DateTime.Now);
            foreach (int readingID in charges.Records.GetIDs(sql))
            {
                DtsRecord reading = charges.Records.GetRecord(readingID);
                string name = reading.GetFieldValueS(MoneyTransaction.DtsFields.Name);
                FieldValueCollection approval = actions.FieldValuesToSave();
                approval.Add(VNAction.DtsFields.Name, "Approve the charge: " + name);
                approval.Add(VNAction.DtsFields.ActionType, (int)VNAction.ActionTypeEnum.RequestApproval);
                approval.Add(VNAction.DtsFields.EmployeeID, reading.GetFieldValueL(MoneyTransaction.DtsFields.Person));
                approval.Add(VNAction.DtsFields.ApprovalQuestion, "Charge " + reading.GetFieldValueC(MoneyTransaction.DtsFields.Amount) + " for " + name + "?");
                // The approval action is created first because its ID is stored on the
                // transaction.
                int actionID = actions.Records.Create(approval);
                FieldValueCollection transaction = charges.FieldValuesToSave();
                // The name, person and amount are copied from the reading.
                transaction.Add(reading.GetFieldValues(MoneyTransaction.DtsFields.Name, MoneyTransaction.DtsFields.Person, MoneyTransaction.DtsFields.Amount).List);
                transaction.Add(MoneyTransaction.DtsFields.Record_Type, (int)MoneyTransaction.RecordType.Money_Transaction);
                // The transaction is dated when it is made, not on the reading's date.
                transaction.Add(MoneyTransaction.DtsFields.Date, DateTime.Now);
                transaction.Add(MoneyTransaction.DtsFields.Status, (int)MoneyTransaction.TransactionStatus.Pending_Approval);
                transaction.Add(MoneyTransaction.DtsFields.Approval_Action, actionID);
                int transactionID = charges.Records.Create(transaction);
                // This link back to the transaction is what keeps the reading out of the query on
                // later runs.
                reading.UpdateField(MoneyTransaction.DtsFields.Money_Transaction.ID, transactionID);
                // Each reading's approval action is queued on its own as soon as it has been
                // created.
                new ExecutableActions(session).AddToBeExecuted(new[] { actionID });
                MqEventLog.LogInformation("MoneyTransactionMonitor: invoice reading " + readingID + " is money transaction " + transactionID + ", pending approval " + actionID);
            }
        }
    }
}
