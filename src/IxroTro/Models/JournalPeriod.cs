/*
 * Six relative date ranges: current and previous day, week and month.
 */
namespace IxroTro.Models;

public enum JournalPeriod
{
    Today,
    Yesterday,
    CurrentWeek,
    LastWeek,
    CurrentMonth,
    LastMonth
}
