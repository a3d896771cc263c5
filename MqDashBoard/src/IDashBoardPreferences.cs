/*
 * Storage for a dashboard's widget catalogue and layout string, plus the provider kinds the
 * factory switches on.
 */
using System.Xml.Linq;

namespace MqDashBoard
{
    public interface IDashBoardPreferences
    {
        XElement GetAvailableWidgets();
        XElement GetInstalledWidgets();

        string GetSettingsString();
        void SetSettingsString(string SettingsString);
    }

    public enum DashBoardProvider
    {
        Census,
        XML,
        SQL
    }
}
