using System.Runtime.InteropServices;

// The product's assembly id (Globals names its log folder after it).
[assembly: Guid("4b7e2a51-9c3d-4f0e-8a6b-2d1c5e7f9a03")]
