// Zastępnik SDK systemu ERP: identyfikator produktu, do którego łączy się Sfera.
namespace InsERT.Mox.Product;

public enum ProductId
{
    Nexo,
}
