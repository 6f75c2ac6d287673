namespace PrinterSetup
{
    class DriverEntry
    {
        public string Name = "", Package = "";
    }
}
