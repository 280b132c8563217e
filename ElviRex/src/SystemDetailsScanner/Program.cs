namespace ElviRex
{
    public static class Program
    {
        public static void Main()
        {
            new Scanner().RunMe();
        }
    }
}
