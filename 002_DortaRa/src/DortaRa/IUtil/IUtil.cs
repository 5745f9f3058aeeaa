namespace DortaRa
{
    public static class IUtil
    {
    }
}
