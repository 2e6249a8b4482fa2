namespace SelloStatusy.Ui
{
    /// <summary>
    /// Wiersz listy kont: nazwa konta i zaznaczenie.
    /// </summary>
    public sealed class KontoWidok
    {
        /// <summary>
        /// Id identifies the account. Zaznaczone holds only the row's selection.
        /// </summary>
        public int Id { get; set; }
        public string Nazwa { get; set; } = "";
        public bool Zaznaczone { get; set; }
    }
}
