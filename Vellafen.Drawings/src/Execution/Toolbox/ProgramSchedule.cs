using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Execution.Toolbox;
