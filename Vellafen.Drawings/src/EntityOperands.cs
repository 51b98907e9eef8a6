using Vellafen.Drawings.Reference.Ddm;
