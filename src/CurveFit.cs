using System.Collections.Generic;
using System.Windows;

namespace ImageViewer
{
    /// <summary>
    /// 손으로 그은 점들을 3차 베지어로 맞춥니다 (Schneider).
    /// 돌려주는 점은 P0, C1, C2, P1, C1, C2, P2 ... 차례입니다.
    /// </summary>
    internal static class CurveFit
    {
        const double CornerCos = 0.34;      // 70도 넘게 꺾이면 모서리

        public static List<Point> Fit(IList<Point> raw, double error, double minStep, double span)
        {
            List<Point> result = new List<Point>();
            if (raw.Count == 0) return result;

            // 너무 가까운 점은 버리되 끝점은 남깁니다.
            List<Point> d = new List<Point> { raw[0] };
            for (int i = 1; i < raw.Count; i++)
                if ((raw[i] - d[d.Count - 1]).Length >= minStep) d.Add(raw[i]);
            if (d.Count > 1) d[d.Count - 1] = raw[raw.Count - 1];
            result.Add(d[0]);
            if (d.Count == 1) return result;

            // span만큼 앞뒤를 보아 가장 크게 꺾인 곳에서 나눕니다.
            int n = d.Count;
            double[] arc = new double[n], turn = new double[n];
            for (int i = 1; i < n; i++) arc[i] = arc[i - 1] + (d[i] - d[i - 1]).Length;
            for (int i = 1; i < n - 1; i++)
            {
                Vector a = d[i] - d[Reach(d, i, 0, span)], b = d[Reach(d, i, n - 1, span)] - d[i];
                turn[i] = a.Length < span / 2 || b.Length < span / 2 ? 1 : a * b / (a.Length * b.Length);
            }
            List<int> cuts = new List<int> { 0 };
            for (int i = 1; i < n - 1; i++)
            {
                if (turn[i] > CornerCos) continue;
                bool best = true;
                for (int k = i - 1; k > 0 && arc[i] - arc[k] < span && best; k--) best = turn[k] > turn[i];
                for (int k = i + 1; k < n - 1 && arc[k] - arc[i] < span && best; k++) best = turn[k] >= turn[i];
                if (best) cuts.Add(i);
            }
            cuts.Add(n - 1);

            for (int c = 0; c + 1 < cuts.Count; c++)
            {
                int first = cuts[c], last = cuts[c + 1];
                double r = span / 4;
                FitCubic(d, first, last, Dir(d, first, last, r), Dir(d, last, first, r), error * error, r, result);
            }
            return result;
        }

        /// <summary>from에서 to 쪽으로 가며 reach만큼 떨어진 첫 점 (없으면 to).</summary>
        static int Reach(List<Point> d, int from, int to, double reach)
        {
            int step = to > from ? 1 : -1, k = from + step;
            while (k != to && (d[k] - d[from]).Length < reach) k += step;
            return k;
        }

        /// <summary>from에서 to 쪽 끝 방향. 제자리로 돌아온 작은 획이면 바로 옆 점으로 잽니다.</summary>
        static Vector Dir(List<Point> d, int from, int to, double reach)
        {
            Vector v = d[Reach(d, from, to, reach)] - d[from];
            if (v.Length < 1e-9) v = d[from + (to > from ? 1 : -1)] - d[from];
            v.Normalize();
            return v;
        }

        static void FitCubic(List<Point> d, int first, int last, Vector t1, Vector t2, double errSq, double reach, List<Point> outPts)
        {
            if (last - first == 1)
            {
                double dist = (d[last] - d[first]).Length / 3;
                outPts.Add(d[first] + t1 * dist);
                outPts.Add(d[last] + t2 * dist);
                outPts.Add(d[last]);
                return;
            }

            double[] u = ChordLength(d, first, last);
            Point[] bez = Generate(d, first, last, u, t1, t2);
            int split;
            double max = MaxError(d, first, last, bez, u, out split);
            for (int i = 0; max >= errSq && max < errSq * 4 && i < 4; i++)
            {
                u = Reparameterize(d, first, last, u, bez);
                bez = Generate(d, first, last, u, t1, t2);
                max = MaxError(d, first, last, bez, u, out split);
            }
            if (max < errSq)
            {
                outPts.Add(bez[1]); outPts.Add(bez[2]); outPts.Add(bez[3]);
                return;
            }

            Vector tc = d[Reach(d, split, first, reach)] - d[Reach(d, split, last, reach)];
            if (tc.Length < 1e-9) tc = d[split - 1] - d[split];
            tc.Normalize();
            FitCubic(d, first, split, t1, tc, errSq, reach, outPts);
            FitCubic(d, split, last, -tc, t2, errSq, reach, outPts);
        }

        static double[] ChordLength(List<Point> d, int first, int last)
        {
            double[] u = new double[last - first + 1];
            for (int i = 1; i < u.Length; i++) u[i] = u[i - 1] + (d[first + i] - d[first + i - 1]).Length;
            for (int i = 1; i < u.Length; i++) u[i] /= u[u.Length - 1];
            return u;
        }

        /// <summary>끝점과 끝 방향은 두고, 최소제곱으로 손잡이 길이를 구합니다.</summary>
        static Point[] Generate(List<Point> d, int first, int last, double[] u, Vector t1, Vector t2)
        {
            Point p0 = d[first], p3 = d[last];
            double c00 = 0, c01 = 0, c11 = 0, x0 = 0, x1 = 0;
            for (int i = 0; i < u.Length; i++)
            {
                double t = u[i], mt = 1 - t;
                Vector a1 = t1 * (3 * t * mt * mt), a2 = t2 * (3 * t * t * mt);
                Vector tmp = (d[first + i] - p0) - (p3 - p0) * (3 * t * t * mt + t * t * t);
                c00 += a1 * a1; c01 += a1 * a2; c11 += a2 * a2;
                x0 += a1 * tmp; x1 += a2 * tmp;
            }
            double det = c00 * c11 - c01 * c01;
            double al = det == 0 ? 0 : (x0 * c11 - x1 * c01) / det;
            double ar = det == 0 ? 0 : (c00 * x1 - c01 * x0) / det;
            double seg = (p3 - p0).Length;
            if (al < 1e-6 * seg || ar < 1e-6 * seg) al = ar = seg / 3;
            return new[] { p0, p0 + t1 * al, p3 + t2 * ar, p3 };
        }

        static Point Bezier(Point[] q, double t)
        {
            double mt = 1 - t;
            return q[0] + (q[1] - q[0]) * (3 * t * mt * mt) + (q[2] - q[0]) * (3 * t * t * mt) + (q[3] - q[0]) * (t * t * t);
        }

        static double MaxError(List<Point> d, int first, int last, Point[] bez, double[] u, out int split)
        {
            double max = 0;
            split = first + (last - first + 1) / 2;
            for (int i = 1; i < u.Length - 1; i++)
            {
                double e = (Bezier(bez, u[i]) - d[first + i]).LengthSquared;
                if (e > max) { max = e; split = first + i; }
            }
            return max;
        }

        /// <summary>뉴턴법으로 각 점에 가장 가까운 곡선 위 자리를 다시 잡습니다.</summary>
        static double[] Reparameterize(List<Point> d, int first, int last, double[] u, Point[] q)
        {
            double[] r = new double[u.Length];
            for (int i = 0; i < u.Length; i++)
            {
                double t = u[i], mt = 1 - t;
                Vector diff = Bezier(q, t) - d[first + i];
                Vector v0 = q[1] - q[0], v1 = q[2] - q[1], v2 = q[3] - q[2];
                Vector q1 = (v0 * (mt * mt) + v1 * (2 * t * mt) + v2 * (t * t)) * 3;
                Vector q2 = ((v1 - v0) * mt + (v2 - v1) * t) * 6;
                double den = q1 * q1 + diff * q2;
                r[i] = den == 0 ? t : t - diff * q1 / den;
            }
            return r;
        }
    }
}
