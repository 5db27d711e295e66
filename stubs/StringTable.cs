// Stand-in for Resources.StringTable, the table that the project's own code hides its strings
// behind (DecodedStringN). By the owner's rule those strings are not decoded and no plain text
// takes their place, so every accessor that the code calls returns null. The calls that depend on
// them (the server's addresses, the log file's name, the update's arguments) take their own
// failure paths: FlasherApi catches the error and returns an Error text or false.
namespace Resources
{
    public static class StringTable
    {
        public static string DecodedString91() => null!;
        public static string DecodedString103() => null!;
        public static string DecodedString141() => null!;
        public static string DecodedString356() => null!;
        public static string DecodedString392() => null!;
        public static string DecodedString393() => null!;
        public static string DecodedString394() => null!;
        public static string DecodedString395() => null!;
        public static string DecodedString396() => null!;
        public static string DecodedString397() => null!;
        public static string DecodedString398() => null!;
        public static string DecodedString399() => null!;
        public static string DecodedString400() => null!;
        public static string DecodedString401() => null!;
        public static string DecodedString402() => null!;
        public static string DecodedString403() => null!;
        public static string DecodedString525() => null!;
        public static string DecodedString526() => null!;
        public static string DecodedString527() => null!;
        public static string DecodedString528() => null!;
        public static string DecodedString529() => null!;
        public static string DecodedString530() => null!;
        public static string DecodedString531() => null!;
        public static string DecodedString532() => null!;
        public static string DecodedString533() => null!;
        public static string DecodedString534() => null!;
        public static string DecodedString535() => null!;
        public static string DecodedString536() => null!;
        public static string DecodedString537() => null!;
        public static string DecodedString538() => null!;
        public static string DecodedString539() => null!;
        public static string DecodedString540() => null!;
        public static string DecodedString541() => null!;
        public static string DecodedString542() => null!;
        public static string DecodedString543() => null!;
        public static string DecodedString544() => null!;
        public static string DecodedString545() => null!;
        public static string DecodedString546() => null!;
        public static string DecodedString547() => null!;
        public static string DecodedString548() => null!;
        public static string DecodedString549() => null!;
        public static string DecodedString550() => null!;
        public static string DecodedString551() => null!;
        public static string DecodedString552() => null!;
        public static string DecodedString553() => null!;
        public static string DecodedString554() => null!;
        public static string DecodedString555() => null!;
        public static string DecodedString556() => null!;
        public static string DecodedString557() => null!;
        public static string DecodedString558() => null!;
        public static string DecodedString559() => null!;
        public static string DecodedString560() => null!;
        public static string DecodedString561() => null!;
        public static string DecodedString562() => null!;
        public static string DecodedString563() => null!;
        public static string DecodedString564() => null!;
        public static string DecodedString565() => null!;
        public static string DecodedString566() => null!;
        public static string DecodedString567() => null!;
        public static string DecodedString568() => null!;
        public static string DecodedString569() => null!;
        public static string DecodedString570() => null!;
        public static string DecodedString571() => null!;
        public static string DecodedString572() => null!;
        public static string DecodedString573() => null!;
        public static string DecodedString574() => null!;
        public static string DecodedString575() => null!;
        public static string DecodedString576() => null!;
        public static string DecodedString577() => null!;
        public static string DecodedString578() => null!;
        public static string DecodedString579() => null!;
        public static string DecodedString580() => null!;
    }
}
