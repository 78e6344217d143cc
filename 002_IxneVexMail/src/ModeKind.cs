/*
 * Three internal enums that carry no Windows Runtime attributes, so they stay out of the public
 * metadata surface.
 */
namespace IxneVexMail
{
    internal enum ModeKind
    {
        Mode0 = 0,
        Mode1 = 1,
        Mode2 = 2,
        Mode3 = 3,
    };

    internal enum OptionKind
    {
        Option0 = 0,
        Option1 = 1,
        Option2 = 2,
    };

    internal enum StateKind
    {
        State0 = 0,
        State1 = 1,
        State2 = 2,
    };
}
