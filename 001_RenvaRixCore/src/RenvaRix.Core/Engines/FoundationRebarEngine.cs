namespace RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
public class FoundationRebarEngine { public RebarOutput Design(FoundationRebarInput input) => throw new NotImplementedException(); }
