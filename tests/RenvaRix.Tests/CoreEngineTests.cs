using RenvaRix.Core.Engines;
using RenvaRix.Core.Models;
using Xunit;

namespace RenvaRix.Tests;

public class CoreEngineTests
{
}
