// Stand-in for the engine's navigation (UnityEngine.AI): a NavMesh made of walkable horizontal
// rectangles that the host adds, enough to tell joined rooms, small seams and dead-ends apart.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public enum NavMeshPathStatus
    {
        PathComplete,
        PathPartial,
        PathInvalid
    }

    public sealed class NavMeshPath
    {
        public Vector3[] corners = new Vector3[0];
        public NavMeshPathStatus status = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>
    /// Two rectangles join where they overlap or touch and their heights differ by at most 0.5.
    /// Paths walk the joins breadth-first; a corner is set in the middle of each join crossed.
    /// </summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        private const float JoinHeight = 0.5f;
        private const float Touch = 0.001f;
        private const float OnAreaDistance = 0.5f;

        private sealed class Area
        {
            public float MinX;
            public float MaxX;
            public float MinZ;
            public float MaxZ;
            public float Y;

            public Vector3 Nearest(Vector3 point)
            {
                return new Vector3(
                    Math.Min(Math.Max(point.x, MinX), MaxX),
                    Y,
                    Math.Min(Math.Max(point.z, MinZ), MaxZ));
            }
        }

        private static readonly List<Area> Areas = new List<Area>();

        /// <summary>
        /// Stand-in only, called by the host: a walkable rectangle between two corners at height y.
        /// </summary>
        public static void AddArea(float x1, float z1, float x2, float z2, float y)
        {
            Area area = new Area();
            area.MinX = Math.Min(x1, x2);
            area.MaxX = Math.Max(x1, x2);
            area.MinZ = Math.Min(z1, z2);
            area.MaxZ = Math.Max(z1, z2);
            area.Y = y;
            Areas.Add(area);
        }

        /// <summary>
        /// Stand-in only, called by the host before it builds another level.
        /// </summary>
        public static void RemoveAllAreas()
        {
            Areas.Clear();
        }

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit();
            int nearest = FindNearestArea(sourcePosition, maxDistance);

            if (nearest < 0)
            {
                return false;
            }

            hit.position = Areas[nearest].Nearest(sourcePosition);
            return true;
        }

        /// <summary>
        /// With no rectangle under the source the path is invalid. When the target's rectangle
        /// can't be reached, the path runs to the point of the reached rectangles nearest the
        /// target and is partial.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new Vector3[0];
            path.status = NavMeshPathStatus.PathInvalid;

            int start = FindNearestArea(sourcePosition, OnAreaDistance);

            if (start < 0)
            {
                return false;
            }

            int goal = FindNearestArea(targetPosition, OnAreaDistance);
            int[] cameFrom = new int[Areas.Count];

            for (int i = 0; i < cameFrom.Length; i++)
            {
                cameFrom[i] = -2;
            }

            cameFrom[start] = -1;
            Queue<int> queue = new Queue<int>();
            queue.Enqueue(start);

            while (queue.Count > 0)
            {
                int current = queue.Dequeue();

                for (int next = 0; next < Areas.Count; next++)
                {
                    if (cameFrom[next] == -2 && Joined(Areas[current], Areas[next]))
                    {
                        cameFrom[next] = current;
                        queue.Enqueue(next);
                    }
                }
            }

            int end = goal;
            Vector3 endPoint = targetPosition;
            path.status = NavMeshPathStatus.PathComplete;

            if (goal < 0 || cameFrom[goal] == -2)
            {
                path.status = NavMeshPathStatus.PathPartial;
                float best = float.MaxValue;

                for (int i = 0; i < Areas.Count; i++)
                {
                    if (cameFrom[i] == -2)
                    {
                        continue;
                    }

                    Vector3 candidate = Areas[i].Nearest(targetPosition);
                    float distance = Vector3.Distance(candidate, targetPosition);

                    if (distance < best)
                    {
                        best = distance;
                        end = i;
                        endPoint = candidate;
                    }
                }
            }

            List<Vector3> corners = new List<Vector3>();
            corners.Add(endPoint);

            for (int area = end; cameFrom[area] >= 0; area = cameFrom[area])
            {
                corners.Add(JoinPoint(Areas[area], Areas[cameFrom[area]]));
            }

            corners.Add(sourcePosition);
            corners.Reverse();
            path.corners = corners.ToArray();
            return true;
        }

        private static int FindNearestArea(Vector3 point, float maxDistance)
        {
            int nearest = -1;
            float best = float.MaxValue;

            for (int i = 0; i < Areas.Count; i++)
            {
                float distance = Vector3.Distance(Areas[i].Nearest(point), point);

                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }

            return nearest;
        }

        private static bool Joined(Area a, Area b)
        {
            return !ReferenceEquals(a, b)
                && a.MinX <= b.MaxX + Touch && b.MinX <= a.MaxX + Touch
                && a.MinZ <= b.MaxZ + Touch && b.MinZ <= a.MaxZ + Touch
                && Math.Abs(a.Y - b.Y) <= JoinHeight;
        }

        private static Vector3 JoinPoint(Area a, Area b)
        {
            return new Vector3(
                (Math.Max(a.MinX, b.MinX) + Math.Min(a.MaxX, b.MaxX)) / 2f,
                (a.Y + b.Y) / 2f,
                (Math.Max(a.MinZ, b.MinZ) + Math.Min(a.MaxZ, b.MaxZ)) / 2f);
        }
    }
}
