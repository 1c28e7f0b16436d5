/*
 * Keeps four support images and four bar images in static arrays and draws them on the four sides
 * of GameMenu.ruta3, sliding them outward or back in. Two counters from 0 to 1 give the slide
 * distance: 0 is in place and 1 is one full piece size out, with Y for the top and bottom pieces
 * and X for the right and left ones. StartRemove, StartPlacein and InitBringUpMenu set flags,
 * UpdateRemove advances the counters from those flags each frame, and DrawSupports reads the
 * counters to place the pieces. InitSupportImg must run first because the other methods index the
 * arrays.
 */
namespace RollinCoaster
{
    using MDX = Microsoft.DirectX;
    using MDXD = Microsoft.DirectX.Direct3D;
    using System.Drawing;

    public static class SupportImg
    {
        public static int num;
        public static float removeSupportsCounterX = 0.0f, removeSupportsCounterY = 0.0f;
        public static ButtonImg[] support, supportbar;
        public static bool isRemoveX, isRemoveY, isPlaceinX, isPlaceinY, isShowSupports;

        public static void InitSupportImg(MDXD.Device dev)
        {
            // The count must match the four file name arrays below; index 0 is drawn above, 1
            // right, 2 left and 3 below.
            num = 4;
            support = new ButtonImg[num];
            supportbar = new ButtonImg[num];
            string[] wood = { "menu/supports.png", "menu/supportsR.png", "menu/supportsL.png", "menu/supportsT.png" };
            string[] woodnm = { "menu/supportsNM.jpg", "menu/supportsRNM.jpg", "menu/supportsLNM.jpg", "menu/supportsTNM.jpg" };
            string[] bar = { "menu/supportbars.png", "menu/supportbarsR.png", "menu/supportbarsL.png", "menu/supportbarsT.png" };
            string[] barnm = { "menu/supportbarsNM.jpg", "menu/supportbarsRNM.jpg", "menu/supportbarsLNM.jpg",  "menu/supportbarsTNM.jpg"};
            for (int i = 0; i < num; i++)
            {
                support[i] = new ButtonImg(0.3f, wood[i], woodnm[i], 1);
                support[i].CreateButton(dev);
                supportbar[i] = new ButtonImg(0.3f, bar[i], barnm[i], 1);
                // The bar takes the support's width before its buffers are built, so each pair has
                // the same width.
                supportbar[i].SizeX = support[i].SizeX;
                supportbar[i].CreateButton(dev);
            }
            isShowSupports = true;
        }

        /// <summary>
        /// Removal runs Y first, then X, and hides everything once X is done; placing in runs the
        /// reverse. With dt 0.25 after StartRemove, Y goes 0.25, 0.5, 0.75 and the third call sets
        /// isRemoveX. X then counts up to 1.0, and on the next call it reaches 1.25, which hides
        /// the supports.
        /// </summary>
        public static void UpdateRemove(float dt)
        {
            if (isRemoveX)
            {
                removeSupportsCounterX += dt;
                if (removeSupportsCounterX > 1)
                {
                    isShowSupports = false;
                }
            }
            if (isRemoveY)
            {
                removeSupportsCounterY += dt;
                if (removeSupportsCounterY > 0.5f)
                {
                    isRemoveX = true;
                }
            }

            // Placing in starts the Y pieces when X is halfway back, so the two moves overlap.
            // Each flag clears itself once its counter drops below 0.
            if (isPlaceinX)
            {
                removeSupportsCounterX -= dt;
                if (removeSupportsCounterX < 0.5f)
                {
                    isPlaceinY = true;
                }
                if (removeSupportsCounterX < 0.0f)
                    isPlaceinX = false;
            }
            if (isPlaceinY)
            {
                removeSupportsCounterY -= dt;
                if (removeSupportsCounterY < 0.0f)
                {
                    isPlaceinY = false;
                }
            }

            // Clamping to 0..1 keeps the slide distance within one piece size even though the
            // remove flags stay set.
            if (removeSupportsCounterX < 0.0f) removeSupportsCounterX = 0.0f;
            if (removeSupportsCounterX > 1.0f) removeSupportsCounterX = 1.0f;
            if (removeSupportsCounterY < 0.0f) removeSupportsCounterY = 0.0f;
            if (removeSupportsCounterY > 1.0f) removeSupportsCounterY = 1.0f;
        }


        public static void InitBringUpMenu()
        {
            // Both counters start at 1, fully out, so the following place-in slides every piece
            // back.
            removeSupportsCounterX = 1.0f;
            removeSupportsCounterY = 1.0f;
            isShowSupports = true;
            StartPlacein();
        }

        /// <summary>
        /// Only the Y flag is set here; UpdateRemove raises the X flag itself once Y passes 0.5.
        /// </summary>
        public static void StartRemove()
        {
            isRemoveX = false;
            isRemoveY = true;
            isPlaceinX = false;
            isPlaceinY = false;
        }
        public static void StartPlacein()
        {
            isPlaceinX = true;
            isPlaceinY = false;
            isRemoveX = false;
            isRemoveY = false;
            isShowSupports = true;
        }

        public static void DrawSupports(MDXD.Device device, Counter counter, Camera camera, LightProperties light)
        {
            if (!isShowSupports) return;

            // Top and bottom pieces are a third of ruta3's height, and side pieces use scaleX of
            // its width. The hack corrections are small shifts proportional to ruta3's size,
            // applied to the supports but not to the bars.
            float scale = 0.333333333f;
            float scaleX = 0.22607903f;
            float hackXCorrect = GameMenu.ruta3.sizeX*0.003f;
            float hackYCorrect = GameMenu.ruta3.sizeY*0.0013f;
            int i = 0;
            support[i].SizeY = GameMenu.ruta3.sizeY*scale;
            // The vertical slide is the counter times the piece's own height, so with a counter of
            // 0.5 the top pieces sit half their height further up. The same value is reused for
            // the bottom pair, which is given the same height.
            float offsetY = removeSupportsCounterY * support[i].sizeY;
            support[i].SetOffset(support[i].posXCenter, GameMenu.ruta3.offsetY + GameMenu.ruta3.SizeY + offsetY - hackYCorrect, Color.Black);
            // The last argument is true only while no vertical move is running; the bars always
            // pass false.
            support[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, (!isRemoveY) & (!isPlaceinY));
            support[i].effect.CommitChanges();
            support[i].DrawPrimitives(device, counter);
            supportbar[i].SizeY = GameMenu.ruta3.sizeY * scale;
            supportbar[i].SetOffset(supportbar[i].posXCenter, GameMenu.ruta3.offsetY + GameMenu.ruta3.SizeY + offsetY, Color.Black);
            supportbar[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, false);
            supportbar[i].effect.CommitChanges();
            supportbar[i].DrawPrimitives(device, counter);

            i = 1;
            support[i].SizeX = GameMenu.ruta3.sizeX*scaleX;
            // Computed from piece 1 and reused for piece 2, which is given the same width.
            float offsetX = removeSupportsCounterX * support[i].sizeX;
            support[i].SetOffset(GameMenu.ruta3.offsetX + GameMenu.ruta3.sizeX + offsetX-hackXCorrect, support[i].posYCenter, Color.Black);
            support[i].UpdateEffect(camera, counter, light, false, -1, null, null, ((!isRemoveX) & (!isPlaceinX)), false);
            support[i].effect.CommitChanges();
            support[i].DrawPrimitives(device, counter);
            supportbar[i].SizeX = GameMenu.ruta3.sizeX * scaleX;
            supportbar[i].SetOffset(GameMenu.ruta3.offsetX + GameMenu.ruta3.sizeX + offsetX, support[i].posYCenter, Color.Black);
            supportbar[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, false);
            supportbar[i].effect.CommitChanges();
            supportbar[i].DrawPrimitives(device, counter);

            i = 2;
            support[i].SizeX = GameMenu.ruta3.sizeX * scaleX;
            // The left pieces are placed by subtracting their own width and the slide from ruta3's
            // offsetX, mirroring the right side.
            support[i].SetOffset(GameMenu.ruta3.offsetX - support[i].sizeX - offsetX+hackXCorrect, support[i].posYCenter, Color.Black);
            support[i].UpdateEffect(camera, counter, light, false, -1, null, null, ((!isRemoveX) & (!isPlaceinX)), false);
            support[i].effect.CommitChanges();
            support[i].DrawPrimitives(device, counter);
            supportbar[i].SizeX = GameMenu.ruta3.sizeX * scaleX;
            supportbar[i].SetOffset(GameMenu.ruta3.offsetX - supportbar[i].sizeX - offsetX, support[i].posYCenter, Color.Black);
            supportbar[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, false);
            supportbar[i].effect.CommitChanges();
            supportbar[i].DrawPrimitives(device, counter);

            i = 3;
            support[i].SizeY = GameMenu.ruta3.sizeY * scale;
            // The bottom pieces sit below ruta3's offsetY by their own height plus the slide.
            support[i].SetOffset(support[i].posXCenter, GameMenu.ruta3.offsetY - support[i].SizeY - offsetY+hackYCorrect, Color.Black);
            support[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, (!isRemoveY) & (!isPlaceinY));
            support[i].effect.CommitChanges();
            support[i].DrawPrimitives(device, counter);
            supportbar[i].SizeY = GameMenu.ruta3.sizeY * scale;
            supportbar[i].SetOffset(supportbar[i].posXCenter, GameMenu.ruta3.offsetY - supportbar[i].SizeY - offsetY, Color.Black);
            supportbar[i].UpdateEffect(camera, counter, light, false, -1, null, null, false, false);
            supportbar[i].effect.CommitChanges();
            supportbar[i].DrawPrimitives(device, counter);
        }
    }
}
