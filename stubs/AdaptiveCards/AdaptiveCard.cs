// Stand-in for the AdaptiveCards library, which no package registry serves here. Dormetia.Core's
// ChatMessage only holds cards as attachments, so the card type is all that is needed.
namespace AdaptiveCards
{
    public class AdaptiveCard
    {
    }
}
