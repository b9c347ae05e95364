/*
 * Six voice values; Neutral is zero, so default(Voice) yields Neutral.
 */
using DetectiveRoutine.Model;

namespace DetectiveRoutine.Model
{
    public enum Voice
    {
        Neutral,
        Stern,
        Warm,
        Anxious,
        ByTheBook,
        Wry
    }
}
