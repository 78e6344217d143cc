namespace IxneVexMail
{
}
