/*
 * Lists the three states a contract can be in.
 */
namespace FerramentaSuporte.Models;

public enum ContractStatus { Active, Expired, Cancelled }
