/*
 * Lists value kinds by fixed integer code; no member uses the value 2.
 */
namespace Belvofen.Nornerex.Utils {
    public enum DataType {
        
        Varchar = 0,
        
        Integer = 1,
        
        Bit = 3,
        
        DateTime = 4,
        
        Double = 5,
    }

}
