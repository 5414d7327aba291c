namespace App.Common
{
    public static class Constants
    {
        public static class OneP
        {
            /// <summary>
            /// The build's organization key.
            /// </summary>
            public const string ServiceOrOrganizationKey = "elnoren";
        }
    }
}
