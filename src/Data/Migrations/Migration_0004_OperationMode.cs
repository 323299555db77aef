/*
 * Converts each old boolean AI setting row into an operation mode setting row for the same store,
 * then deletes the old row. An old value that parses as true, in any casing, becomes "1"; anything
 * else, including text that does not parse, becomes "0". A store that already has the new setting
 * keeps it, but its old row is still removed. A rerun finds no old rows and changes nothing. Down
 * does nothing.
 */
using System.Linq;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Data.Migrations;

namespace Nop.Plugin.Misc.SalesChatbot.Data.Migrations
{
    /// <summary>
    /// Replaces the boolean AI toggle setting with the operation mode setting.
    /// </summary>
    [NopMigration("2026/07/14 11:00:00", "Nop.Plugin.Misc.SalesChatbot operation mode setting", MigrationProcessType.Update)]
    public class Migration_0004_OperationMode : FluentMigrator.Migration
    {
        private const string OLD_SETTING_NAME = "saleschatbotsettings.aienabled";
        private const string NEW_SETTING_NAME = "saleschatbotsettings.operationmode";

        private readonly INopDataProvider _dataProvider;

        public Migration_0004_OperationMode(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public override void Down()
        {
        }

        public override void Up()
        {
            var oldRows = _dataProvider.GetTable<Setting>()
                .Where(setting => setting.Name == OLD_SETTING_NAME)
                .ToList();

            foreach (var oldRow in oldRows)
            {
                // The check is per store, so one store's migrated value never blocks another's.
                var alreadyMigrated = _dataProvider.GetTable<Setting>()
                    .Any(setting => setting.Name == NEW_SETTING_NAME && setting.StoreId == oldRow.StoreId);

                if (!alreadyMigrated)
                {
                    // TryParse leaves wasEnabled false on failure, so values such as "yes" or an
                    // empty string map to "0".
                    _ = bool.TryParse(oldRow.Value, out var wasEnabled);
                    _dataProvider.InsertEntity(new Setting
                    {
                        Name = NEW_SETTING_NAME,
                        Value = wasEnabled ? "1" : "0",
                        StoreId = oldRow.StoreId
                    });
                }

                // The old row is deleted whether or not a new row was inserted.
                _dataProvider.DeleteEntity(oldRow);
            }
        }
    }
}
