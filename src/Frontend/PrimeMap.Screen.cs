namespace MphRecomp.Frontend
{
    public sealed partial class PrimeMap
    {
        /// <summary>The title the map shows: the selected room's name, or the planet's in the system view.</summary>
        public string Title { get { return _title; } }
    }
}
