namespace ValviNex.Controllers
{
    public class PrinterInfo
    {
        public string Name { get; set; }
        public int PageWidth { get; set; }
        public int PageHeight { get; set; }
        public bool IsDefault { get; set; }
    }
}
