/*
 * Plain holder for one mesh's three buffer handles, vertex count and Norm.
 */
namespace MuertosSaver {
class Mesh { public uint Vao, Vbo, Ibo; public int Verts; public float Norm; }

}
