// Stand-in for Internet Explorer's program (iexplore.exe), which can't run here.
static class Program
{
    static void Main(string[] args) { }
}
