/*
 * Lists thirteen app sections; values follow declaration order, so Dashboard is 0 and LibraryHouse
 * is 12.
 */
namespace QuameTec.Domain.Enums
{
    public enum AppSection
    {
        Dashboard,
        Subjects,
        Downloads,
        Reports,
        Profile,
        Help,
        Relearn,
        Bookmarks,
        SubscriptionPlans,
        Login,
        Learning,
        AiQuiz,
        LibraryHouse
    }
}
