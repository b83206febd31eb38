// Stand-in for 7 Days to Die: the Vector3i members DTIO uses.
public partial struct Vector3i
{
    public static Vector3i zero => new Vector3i(0, 0, 0);

    public static Vector3i operator *(Vector3i a, int i) => new Vector3i(a.x * i, a.y * i, a.z * i);
}
