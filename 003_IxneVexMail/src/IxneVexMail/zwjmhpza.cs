namespace IxneVexMail;

/// <summary>
/// Plain data holder; its fields start null and nothing here sets them.
/// </summary>
internal class zwjmhpza
{
	public byte[] zbdvtmbw;
	public zwjmhpya zbdvtmbx;
	public zwjmhpyc zbdvtmby;
}
