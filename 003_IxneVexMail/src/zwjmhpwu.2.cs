internal partial class zwjmhpwu : zwjmhpxt {
    /// <summary>
    /// Runs two parameterless members before anything is sent. It then awaits the send of a command
    /// built from the folder and payload. Only after that completes does it await a single string
    /// reply, which is passed on and not returned to the caller.
    /// </summary>
    internal async System.Threading.Tasks.Task SubmitFolderCommandAsync(IxneVexMail.Imap4Folder folder, byte[] data) {
        zrrnuueb();
        zrrnuuec();
        await zjqgccvp.zuuhwrdj(zwjmhpwy.zwjgsmuf(zjqgccvo, folder, data, false));
        string response = await zjqgccvp.zuuhwrdk();
        zwjmhpwz.zrlxghxv(response);
    }

    /// <summary>
    /// Subtracts a fixed offset from the input and maps a handful of the resulting differences to
    /// fixed integers. Every other input falls to the default result.
    /// </summary>
    internal static int ResolveDispatchCode(int code) {
        int a = code;
        // Because of unchecked, the constant arithmetic wraps instead of failing to compile on
        // overflow.
        switch (a - unchecked((-761057019 ^ -235166373) + -593007628)) {
        case 15:
            return unchecked(606526406 - 606526390) >> 3;
        case 13:
            return unchecked(-(-283774269) + -283774284);
        case 1:
            return unchecked(-261437518 + -359637257) ^ 621074773;
        case 10:
            return ~unchecked(~-124766631 - -555988062 + -680754680);
        case 0:
            return unchecked((-485248502 ^ -147270048) + -338388081);
        case 12:
            return unchecked(-((346417827 ^ -148990013) + 474252384)) >> 5;
        case 14:
            return unchecked(-~605475016) ^ -605475018;
        case 3:
            return 141466900 << 3 >> 2 ^ -282933823;
        case 16:
            return unchecked(~-(-91155723 - -453554237) - 362398508);
        case 21:
            return unchecked(-(-663411228 - -663411239));
        case 11:
            return unchecked(~-(-354402987) - -354403110) >> 1;
        case 22:
            return 177604194 ^ 177604188;
        default:
            return unchecked(520880163 + -520880164);
        }
    }

    internal static int ResolveAlternateDispatchCode(int code) {
        int a = code;
        // The one value matched here skips both switches and goes straight to the final return.
        if (a != unchecked(-~-((456926593 ^ -456926435) >> 1))) {
            switch (a - (unchecked(-(-(376832 >> 3) >> 2)) >> 6)) {
            case 1:
                return ~(unchecked(-58297694 + 58297820) >> 1) >> 6;
            default:
                // Inputs not matched by the outer switch are tested again against a different
                // offset.
                switch (a - unchecked(423397630 + 567633649 - 415182748 + -575848336)) {
                case 0:
                    return ~unchecked(41736949 + -41736968);
                case 1:
                    return unchecked(~(1258603295 - 622632711) - -635970697);
                }
                // Unmatched inputs get the same expression as outer case 1, so both paths give
                // equal results.
                return ~(unchecked(-58297694 + 58297820) >> 1) >> 6;
            case 3:
                return ~unchecked(-71525523 + 71525544);
            case 2:
                return ~-929 >> 5;
            case 0:
                return unchecked(-((508412052 ^ 1429120) + -97106014)) ^ -411981220;
            }
        }
        return ~unchecked(223018952 - 223018929);
    }
}
