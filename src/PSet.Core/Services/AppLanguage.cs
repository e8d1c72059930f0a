/*
 * Interface language choice: Automatic, Japanese or English.
 */
namespace PSet.Core.Services;

public enum AppLanguage
{
    Automatic,
    Japanese,
    English,
}
