// Stand-in for the Unity engine (UnityEngine.dll): Matrix4x4 (TRS, products, point transforms, general
// inverse). Plain working replacement for running the mod outside the game.
using System;

namespace UnityEngine;

public struct Matrix4x4
{
    // mRC: row R, column C.
    public float m00, m01, m02, m03;
    public float m10, m11, m12, m13;
    public float m20, m21, m22, m23;
    public float m30, m31, m32, m33;

    public static Matrix4x4 zero => new Matrix4x4();
    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

    static ref float At(ref Matrix4x4 m, int row, int column)
    {
        if ((uint)row > 3 || (uint)column > 3) throw new IndexOutOfRangeException("Invalid matrix index!");
        switch (row * 4 + column)
        {
            case 0: return ref m.m00;
            case 1: return ref m.m01;
            case 2: return ref m.m02;
            case 3: return ref m.m03;
            case 4: return ref m.m10;
            case 5: return ref m.m11;
            case 6: return ref m.m12;
            case 7: return ref m.m13;
            case 8: return ref m.m20;
            case 9: return ref m.m21;
            case 10: return ref m.m22;
            case 11: return ref m.m23;
            case 12: return ref m.m30;
            case 13: return ref m.m31;
            case 14: return ref m.m32;
            default: return ref m.m33;
        }
    }

    public float this[int row, int column]
    {
        get => At(ref this, row, column);
        set => At(ref this, row, column) = value;
    }

    public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

    // Translation * rotation * scale.
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        float x = q.x, y = q.y, z = q.z, w = q.w;
        return new Matrix4x4
        {
            m00 = (1f - 2f * (y * y + z * z)) * s.x, m01 = 2f * (x * y - w * z) * s.y, m02 = 2f * (x * z + w * y) * s.z, m03 = pos.x,
            m10 = 2f * (x * y + w * z) * s.x, m11 = (1f - 2f * (x * x + z * z)) * s.y, m12 = 2f * (y * z - w * x) * s.z, m13 = pos.y,
            m20 = 2f * (x * z - w * y) * s.x, m21 = 2f * (y * z + w * x) * s.y, m22 = (1f - 2f * (x * x + y * y)) * s.z, m23 = pos.z,
            m33 = 1f,
        };
    }

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var result = new Matrix4x4();
        for (int row = 0; row < 4; row++)
            for (int column = 0; column < 4; column++)
            {
                float sum = 0f;
                for (int k = 0; k < 4; k++) sum += a[row, k] * b[k, column];
                result[row, column] = sum;
            }
        return result;
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
        m00 * p.x + m01 * p.y + m02 * p.z + m03,
        m10 * p.x + m11 * p.y + m12 * p.z + m13,
        m20 * p.x + m21 * p.y + m22 * p.z + m23);

    // Gauss-Jordan elimination with partial pivoting in double precision; a singular matrix gives zero.
    public Matrix4x4 inverse
    {
        get
        {
            var a = new double[4, 8];
            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++) a[row, column] = this[row, column];
                a[row, row + 4] = 1.0;
            }
            for (int column = 0; column < 4; column++)
            {
                int pivot = column;
                for (int row = column + 1; row < 4; row++)
                    if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column])) pivot = row;
                if (Math.Abs(a[pivot, column]) < 1e-15) return zero;
                for (int k = 0; k < 8; k++) (a[column, k], a[pivot, k]) = (a[pivot, k], a[column, k]);
                double divisor = a[column, column];
                for (int k = 0; k < 8; k++) a[column, k] /= divisor;
                for (int row = 0; row < 4; row++)
                {
                    double factor = a[row, column];
                    if (row == column || factor == 0.0) continue;
                    for (int k = 0; k < 8; k++) a[row, k] -= factor * a[column, k];
                }
            }
            var result = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++) result[row, column] = (float)a[row, column + 4];
            return result;
        }
    }
}
