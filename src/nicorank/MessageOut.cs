namespace nicorank
{
    public interface MessageOut
    {
        void Write(string text);
        void WriteLine(string text);
    }
}
