namespace DortaRa.RxEx
{
    /// <summary>
    /// Something whose subscribers can be completed without knowing its element type.
    /// </summary>
    public interface IComplete
    {
        void OnCompleted();
    }
}
