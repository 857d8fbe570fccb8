/*
 * Names the kinds of route step and whether an action finished or should be retried.
 */
namespace Fylgja
{
    internal enum StepKind
    {
        Move,
        Take,
        Put,
        Ore,
        Fuel,
        Gather,
        Empty,
        Use,
        Interact,
        Harvest,
    }

    internal enum ActionResult
    {
        Done,
        Retry,
    }
}
