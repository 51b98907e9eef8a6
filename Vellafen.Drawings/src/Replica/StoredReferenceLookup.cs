namespace Vellafen.Drawings.Replica;
