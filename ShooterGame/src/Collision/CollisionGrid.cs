/*
 * A uniform 3D grid over a fixed world box that finds which entities lie near a region. Initialize
 * must run first; it splits the world into numGrids cells per axis. Each frame UpdateGrid empties
 * the cells and files every interactable entity into each cell its bounding sphere's box overlaps.
 * QueryEntities gathers the entities from the cells a box overlaps into a hash set taken from a
 * 32-entry pool, so an entity stored in several cells appears once. The caller hands the set back
 * with Release, and access to the pool is serialized by a lock on the pool array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Containers;
using ShooterGame;

namespace Collision
{
    /// <summary>
    /// One grid cell's contents, stored in a list that is reused from frame to frame instead of
    /// being reallocated.
    /// </summary>
    public class GridNode
    {
        List<Entity> entities = new List<Entity>();
        /// <summary>
        /// Number of live entries; list slots at or past this index hold stale references or null
        /// and are overwritten by the next Add.
        /// </summary>
        int numEntities;
        public int Count { get { return numEntities; } }

        public GridNode()
        {
            entities.Capacity = 100;
            // Pre-filling 100 null slots lets Add write by index for the first 100 entities
            // without growing the list.
            entities.AddRange(new Entity[100]);
        }

        /// <summary>
        /// Resets only the count and leaves the old references in place, so refilling the cell next
        /// frame costs no allocation.
        /// </summary>
        public void Clear()
        {
            numEntities = 0;
        }

        public void Flush() 
        {
            numEntities = 0;

            // On a flush, we need to remove the dangling references to the
            // entities, so that they may be freed by the GC if this host
            // was the only one holding refs to them.
            for (int i = 0; i < entities.Count; i++)
                entities[i] = null;
        }

        public void Add(Entity ent)
        {
            // Overwrites a spare slot when one exists, and appends only once the count reaches the
            // list length (for example the 101st entity), so the list grows but never shrinks.
            if (numEntities < entities.Count)
                entities[numEntities] = ent;
            else
                entities.Add(ent);

            numEntities++;
        }

        /// <summary>
        /// Reads the slot directly; callers keep index below Count, since higher slots hold stale
        /// entries.
        /// </summary>
        public Entity Get(int index)
        {
            return entities[index];
        }
    }

    public class CollisionGrid
    {
        List<GridNode> grid;
        BoundingBox worldBounds;
        int numberOfGrids;

        /// <summary>
        /// A pooled result whose Data set is reused across queries; Release returns it to the Owner
        /// grid's pool.
        /// </summary>
        public class CollisionResult
        {
            public Containers.HashSet<Entity> Data { get; protected set; }
            public CollisionGrid Owner { get; protected set; }

            public CollisionResult(CollisionGrid owner)
            {
                Data = new Containers.HashSet<Entity>(100);
                Owner = owner;
            }

            public void Release()
            {
                Owner.FreeHashSet(this);
            }
        }

        private class HashPoolEntry : CollisionResult
        {
            public bool IsAllocated { get; set; }
            public HashPoolEntry(CollisionGrid owner) : base(owner) { IsAllocated = false; }
        }

        /// <summary>
        /// Fixed pool of result sets; activePoolIndex is the entry handed out most recently and
        /// starts at -1.
        /// </summary>
        HashPoolEntry[] obstaclePool = new HashPoolEntry[32];
        int activePoolIndex;

        public CollisionGrid()
        {
            activePoolIndex = -1;

            for (int i = 0; i < obstaclePool.Length; i++)
                obstaclePool[i] = new HashPoolEntry(this);
        }

        /// <summary>
        /// Searches round-robin starting just after the last entry handed out, for example
        /// activePoolIndex 31 gives index 0 first, and visits all 32 entries with the active one
        /// last. When every entry is allocated, no entry is taken and null is returned.
        /// </summary>
        private CollisionResult AllocHashSet()
        {
            HashPoolEntry obstacles = null;

            lock(obstaclePool)
            {
                for (int i = 1; i <= obstaclePool.Length; i++)
                {
                    // Start at the next index, skip the active entry
                    int index = (activePoolIndex + i) % obstaclePool.Length;

                    if (!obstaclePool[index].IsAllocated)
                    {
                        activePoolIndex = index;
                        obstaclePool[index].IsAllocated = true;
                        obstaclePool[index].Data.Clear();
                        obstacles = obstaclePool[index];
                        break;
                    }
                }
            }

            return obstacles;
        }

        /// <summary>
        /// Marks the entry free and empties its set under the same lock AllocHashSet takes.
        /// </summary>
        public void FreeHashSet(CollisionResult result)
        {
            lock (obstaclePool) 
            {
                ((result as HashPoolEntry)).IsAllocated = false;
                result.Data.Clear();
            }
        }

        /// <summary>
        /// Maps a box to inclusive cell ranges on each axis. With a world from -100 to 100 and 10
        /// cells, a min x of 15 gives 115/200 = 0.575, times 10 = 5.75, which callers truncate to
        /// cell 5. Clamping to 0..n-1 files anything outside the world into the border cells.
        /// </summary>
        private void CalculateGridCoordinates(BoundingBox bounds, out Vector3 startIndex, out Vector3 endIndex)
        {
            // Calculate indices
            startIndex = (bounds.Min - worldBounds.Min) / (worldBounds.Max - worldBounds.Min);
            endIndex = (bounds.Max - worldBounds.Min) / (worldBounds.Max - worldBounds.Min);
            startIndex = startIndex * numberOfGrids;
            endIndex = endIndex * numberOfGrids;

            startIndex = Vector3.Clamp(startIndex, Vector3.Zero, new Vector3(numberOfGrids - 1, numberOfGrids - 1, numberOfGrids - 1));
            endIndex = Vector3.Clamp(endIndex, Vector3.Zero, new Vector3(numberOfGrids - 1, numberOfGrids - 1, numberOfGrids - 1));
        }

        public void Initialize(BoundingBox world, int numGrids)
        {
            worldBounds = world;
            numberOfGrids = numGrids;

            grid = new List<GridNode>();
            // Cells are stored flat, n cubed of them, for example 1000 for numGrids 10.
            grid.AddRange(new GridNode[numberOfGrids * numberOfGrids * numberOfGrids]);

            for (int i = 0; i < numberOfGrids * numberOfGrids * numberOfGrids; i++)
                grid[i] = new GridNode();
        }

        /// <summary>
        /// Unlike ClearGrid, also nulls every slot so the grid keeps no entity alive.
        /// </summary>
        public void FlushGrid()
        {
            for (int i = 0; i < numberOfGrids * numberOfGrids * numberOfGrids; i++)
                grid[i].Flush();
        }

        public void ClearGrid()
        {
            for (int i = 0; i < numberOfGrids * numberOfGrids * numberOfGrids; i++)
                grid[i].Clear();
        }

        public void UpdateGrid(List<Entity> entities)
        {
            // Clearing first drops last frame's placements; only entities with IsInteractable set
            // are filed.
            ClearGrid();

            // Submit all entities at their current positions
            foreach (Entity entity in entities)
                if (entity.IsInteractable)
                    SubmitEntity(entity);
        }

        /// <summary>
        /// An entity spanning several cells is added to each of them, which is why queries collect
        /// into a hash set.
        /// </summary>
        public void SubmitEntity(Entity entity)
        {
            // Calculate indices
            BoundingBox entBounds = BoundingBox.CreateFromSphere(entity.AbsBounds);
            Vector3 startIndex, endIndex;
            CalculateGridCoordinates(entBounds, out startIndex, out endIndex);

            // Iterate over the grid and insert the object
            for (int z = (int)startIndex.Z; z <= (int)endIndex.Z; z++)
                for (int y = (int)startIndex.Y; y <= (int)endIndex.Y; y++)
                    for (int x = (int)startIndex.X; x <= (int)endIndex.X; x++)
                    {
                        // Query the current node
                        GridNode node = grid[(z * numberOfGrids * numberOfGrids) + (y * numberOfGrids) + x];
                        // Add this entity to it
                        node.Add(entity);
                    }
        }

        /// <summary>
        /// The returned result must be released by the caller to go back to the pool.
        /// </summary>
        public CollisionResult QueryEntities(BoundingBox bounds, int maxResults)
        {
            Vector3 startIndex, endIndex;
            CalculateGridCoordinates(bounds, out startIndex, out endIndex);

            CollisionResult results = AllocHashSet();

            // Every loop level rechecks the cap so the search stops as soon as maxResults distinct
            // entities are found; a maxResults of 0 returns an empty set.
            for (int z = (int)startIndex.Z; results.Data.Count < maxResults && z <= (int)endIndex.Z; z++)
                for (int y = (int)startIndex.Y; results.Data.Count < maxResults && y <= (int)endIndex.Y; y++)
                    for (int x = (int)startIndex.X; results.Data.Count < maxResults && x <= (int)endIndex.X; x++)
                    {
                        // Query the current node
                        GridNode node = grid[(z * numberOfGrids * numberOfGrids) + (y * numberOfGrids) + x];

                        // Add all the results
                        for (int i = 0; results.Data.Count < maxResults && i < node.Count; i++)
                            results.Data.Add(node.Get(i));
                    }
            return results;
        }
    }
}
