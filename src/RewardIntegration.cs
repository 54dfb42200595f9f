/*
 * Lets other plugins test cursed ids and, only when AllowPaidWager is on, pass wager choices
 * through Rewards.Mix.
 */
namespace CursedRelics;

public static class RewardIntegration
{
    public static bool IsCursed(string id)
        => System.Array.IndexOf(Catalog.Ids, id) >= 0;

    public static string[] PaidWagerChoices(string[] ordinary, string rewardKey)
        => Plugin.Paid.Value ? Rewards.Mix(ordinary, rewardKey, null) : ordinary;
}
