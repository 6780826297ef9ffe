namespace Telrotia.Validation.Servicies {
    public delegate PrintRequestFileParser CreatePrintRequestFileParser();
}
