using System;
using System.Threading;
using System.Threading.Tasks;
using EvoInterfaceControl.Utilities;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl
{
    internal class ColorProcessorController
    {
        // *****************************************************
        // CMUController controller block base address constants
        // *****************************************************
        private const uint ISP_MODULE_DIST_USED = 0x00001000;
        private const uint ISP_REG_DIST_USED = 0x00000004;
        private const uint ISP_MODULE_NUM = 13;
        private const uint ISP_COMMON_BASE_ROFF = 0x00;
        private const uint ISP_DPC_BASE_ROFF = 0x1000;
        private const uint ISP_CFA_BASE_ROFF = 0x2000;
        private const uint ISP_INCR_BASE_ROFF = 0x3000;
        private const uint ISP_INYCC2RGB_BASE_ROFF = 0x4000;
        private const uint ISP_STATS_BASE_ROFF = 0x5000;
        private const uint ISP_CCM_BASE_ROFF = 0x6000;
        private const uint ISP_GAMMA_BASE_ROFF = 0x7000;
        private const uint ISP_RGB2YCC_BASE_ROFF = 0x8000;
        private const uint ISP_ENHCR_BASE_ROFF = 0x9000;
        private const uint ISP_ENHANCE_BASE_ROFF = 0xa000;
        private const uint ISP_MANR_BASE_ROFF = 0xb000;
        private const uint ISP_CR_BASE_ROFF = 0xc000;
        private const uint ISP_YCC2RGB_BASE_ROFF = 0xd000;
        
        // *****************************************************
        // CMUController controller register offset constants
        // *****************************************************
        private const uint ISP_CTRL_ROFF = 0x00;        // ISP control register (currently hardwired as 0_100)
        private const uint ISP_STAT_ROFF = 0x04;        // ISP status register (currently hardwired as 0)
        private const uint ISP_ERR_ROFF = 0x08;         // ISP error register (currently hardwired as 0)
        private const uint ISP_IRQ_ROFF = 0x0C;         // ISP IRQ register (currently hardwired as 0)
        private const uint ISP_VER_ROFF = 0x10;         // ISP version register                           

        private const uint ISP_DEBUG_0_ROFF = 0x14;     // ISP debug register 0 (currently hardwired as 0)
        private const uint ISP_DEBUG_1_ROFF = 0x18;     // ISP debug register 1 (currently hardwired as 0)
        private const uint ISP_DEBUG_2_ROFF = 0x1C;     // ISP debug register 2 (currently hardwired as 0)
        private const uint ISP_ACT_SIZE_ROFF = 0x20;    // ISP active size register

        // *****************************************************
        // DPC register offset constants
        // *****************************************************
        private const uint ISP_DPC_CTRL_ROFF = 0x00;      // DPC Control register (currently hardwired as 0x1)
        private const uint ISP_DPC_STAT_ROFF = 0x04;      // DPC Status register (currently hardwired as 0)
        private const uint ISP_DPC_ERR_ROFF = 0x08;       // DPC Error register (currently hardwired as 0)
        private const uint ISP_DPC_IRQ_ROFF = 0x0C;       // DPC IRQ register (currently hardwired as 0)
        private const uint ISP_DPC_VER_ROFF = 0x10;       // DPC Version register
                                                          
        private const uint ISP_DPC_SYSDEB0_ROFF = 0x14;   // DPC debug 0 register
        private const uint ISP_DPC_SYSDEB1_ROFF = 0x18;   // DPC debug 1 register
        private const uint ISP_DPC_SYSDEB2_ROFF = 0x1C;   // DPC debug 2 register

        private const uint ISP_DPC_THRESH_TEMP_VAR_ROFF = 0x100; // DPC temporal detection threshold (defect detected if current pixel local
                                                                 //      max min gap above both TEMP and SPAT thresholds)
        private const uint ISP_DPC_THRESH_SPAT_VAR_ROFF = 0x104; // DPC spatial detection threshold (defect detected if current pixel local 
                                                                 //      max min gap above both TEMP and SPAT thresholds)
        private const uint ISP_DPC_THRESH_PIX_AGE_ROFF = 0x108;  // DPC not used (was used for moving pixel detect enhancement)
        private const uint ISP_DPC_NUM_CAND_ROFF = 0x10c;        // DPC number of defect candidates
        private const uint ISP_DPC_NUM_DEFECT_ROFF = 0x110;      // DPC number of detected defects

        // *****************************************************
        // CFA register offset constants
        // *****************************************************
        private const uint ISP_CFA_CTRL_ROFF = 0x00;            // CFA Control register
        private const uint ISP_CFA_STAT_ROFF = 0x04;            // CFA status register
        private const uint ISP_CFA_ERR_ROFF = 0x08;             // CFA Error register
        private const uint ISP_CFA_IRQ_ROFF = 0x0C;             // CFA IRQ register
        private const uint ISP_CFA_VER_ROFF = 0x10;             // CFA version register
                                                                
        private const uint ISP_CFA_SYSDEB0_ROFF = 0x14;         // CFA debug0 register
        private const uint ISP_CFA_SYSDEB1_ROFF = 0x18;         // CFA debug1 register
        private const uint ISP_CFA_SYSDEB2_ROFF = 0x1C;         // CFA debug2 register

        private const uint ISP_CFA_BAYER_PHASE = 0x100;         // CFA bayer phase register
                                                                                                    
        // *****************************************************
        // Statistics register offset constants
        // *****************************************************
        private const uint ISP_STATS_CTRL_ROFF = 0x00;              // Statistics control register (manage statistics, use in Setup_histo)
        private const uint ISP_STATS_STAT_ROFF = 0x04;              // Statistics status register
        private const uint ISP_STATS_ERR_ROFF = 0x08;               // Statistics error register
        private const uint ISP_STATS_IRQ_ROFF = 0x0C;               // Statistics interrupt register (Need to be cleared in stats_clear_irq function)
        private const uint ISP_STATS_VER_ROFF = 0x10;			    // Statistics version register
                                                                    
        private const uint ISP_STATS_SYSDEB0_ROFF = 0x14;		    // Statistics debug0 register
        private const uint ISP_STATS_SYSDEB1_ROFF = 0x18;		    // Statistics debug1 register
        private const uint ISP_STATS_SYSDEB2_ROFF = 0x1C;		    // Statistics debug2 register

        private const uint ISP_STATS_HMAX0_ROFF = 0x100;            // Statistics histogram gap register (Vertical Size Zone 0, use in Program_rows)
        private const uint ISP_STATS_HMAX1_ROFF = 0x104;            // Statistics histogram gap register (Vertical Size Zone 1, use in Program_rows)
        private const uint ISP_STATS_HMAX2_ROFF = 0x108;            // Statistics histogram gap register (Vertical Size Zone 2, use in Program_rows)
        private const uint ISP_STATS_HMAX3_ROFF = 0x10C;            // Statistics histogram gap register (Vertical Size Zone 3, use in Program_rows)
        private const uint ISP_STATS_HMAX4_ROFF = 0x110;            // Statistics histogram gap register (Vertical Size Zone 4, use in Program_rows)
        private const uint ISP_STATS_HMAX5_ROFF = 0x114;            // Statistics histogram gap register (Vertical Size Zone 5, use in Program_rows)
                                                                    
        private const uint ISP_STATS_HMAX6_ROFF = 0x118;            // Statistics histogram gap register (Vertical Size Zone 6)
        private const uint ISP_STATS_VMAX0_ROFF = 0x11C;            // Statistics histogram gap register (Horizontal Size Zone 0, use in Program_columns)
        private const uint ISP_STATS_VMAX1_ROFF = 0x120;            // Statistics histogram gap register (Horizontal Size Zone 1, use in Program_columns)
        private const uint ISP_STATS_VMAX2_ROFF = 0x124;            // Statistics histogram gap register (Horizontal Size Zone 2, use in Program_columns)
        private const uint ISP_STATS_VMAX3_ROFF = 0x128;            // Statistics histogram gap register (Horizontal Size Zone 3, use in Program_columns)
        private const uint ISP_STATS_VMAX4_ROFF = 0x12C;            // Statistics histogram gap register (Horizontal Size Zone 4, use in Program_columns)
        private const uint ISP_STATS_VMAX5_ROFF = 0x130;            // Statistics histogram gap register (Horizontal Size Zone 5, use in Program_columns)
                                                                    
        private const uint ISP_STATS_VMAX6_ROFF = 0x134;            // Statistics histogram gap register (Horizontal Size Zone 6)
        private const uint ISP_STATS_HIST_ZOOM_FAC_ROFF = 0x138;    // Statistics Histogram Zoom factor register (Manage Histogram and Color Histogram sizes, use in Setup_histo)
        private const uint ISP_STATS_RGB_HIST_ZONE_EN_L_ROFF = 0x13C;// Statistics RGB Hitogram zone enabler (bits 0 to 31)
        private const uint ISP_STATS_RGB_HIST_ZONE_EN_H_ROFF = 0x140;// Statistics RGB Hitogram zone enabler (bits 32 to 63)
        private const uint ISP_STATS_YCC_HIST_ZONE_EN_L_ROFF = 0x144;// Statistics YCbCr Hitogram zone enabler (bits 0 to 31)
        private const uint ISP_STATS_YCC_HIST_ZONE_EN_H_ROFF = 0x148;// Statistics YCbCr Hitogram zone enabler (bits 32 to 63)
        private const uint ISP_STATS_ZONE_ADDR_ROFF = 0x14C;        // Zone Statistics Address register
        private const uint ISP_STATS_COLOR_ADDR_ROFF = 0x150;       // Zone Color Address register (RGB and YCbCr)
        private const uint ISP_STATS_HIST_ADDR_ROFF = 0x154;        // Zone Histogram Address register (RGB and YCbCr)
        private const uint ISP_STATS_MAX_ROFF = 0x15C;              // Statistics max output register
        private const uint ISP_STATS_MIN_ROFF = 0x160;              // Statistics min output register
        private const uint ISP_STATS_SUM_LO_ROFF = 0x164;           // Statistics sum (lower bits) output register
        private const uint ISP_STATS_SUM_HI_ROFF = 0x168;           // Statistics sum (higher bits) output register
        private const uint ISP_STATS_POW_LO_ROFF = 0x16C;           // Statistics power (lower bits) output register
        private const uint ISP_STATS_POW_HI_ROFF = 0x170;           // Statistics power (higher bits) output register
        private const uint ISP_STATS_HSOBEL_LO_ROFF = 0x174;        // Statistics Horizontal Edges (lower bits) output register
        private const uint ISP_STATS_HSOBEL_HI_ROFF = 0x178;        // Statistics Horizontal Edges (higher bits) output register
        private const uint ISP_STATS_VSOBEL_LO_ROFF = 0x17C;        // Statistics Vertical Edges (lower bits) output register
        private const uint ISP_STATS_VSOBEL_HI_ROFF = 0x180;        // Statistics Vertical Edges (higher bits) output register
        private const uint ISP_STATS_LSOBEL_LO_ROFF = 0x184;        // Statistics Left Diagonal Edges (lower bits) output register
        private const uint ISP_STATS_LSOBEL_HI_ROFF = 0x188;        // Statistics Left Diagonal Edges (higher bits) output register
        private const uint ISP_STATS_RSOBEL_LO_ROFF = 0x18C;        // Statistics Right Diagonal Edges (lower bits) output register
        private const uint ISP_STATS_RSOBEL_HI_ROFF = 0x190;        // Statistics Right Diagonal Edges (higher bits) output register
        private const uint ISP_STATS_HIFREQ_LO_ROFF = 0x194;        // Statistics High Frequency Edges (lower bits) output register
        private const uint ISP_STATS_HIFREQ_HI_ROFF = 0x198;        // Statistics High Frequency Edges (higher bits) output register
        private const uint ISP_STATS_LOFREQ_LO_ROFF = 0x19C;        // Statistics Low Frequency Edges (lower bits) output register
        private const uint ISP_STATS_LOFREQ_HI_ROFF = 0x1A0;        // Statistics Low Frequency Edges (higher bits) output register
        private const uint ISP_STATS_RHIST_ROFF = 0x1A4;            // Statistics RGB histogram output register
        private const uint ISP_STATS_GHIST_ROFF = 0x1A8;            // Statistics RGB histogram output register
        private const uint ISP_STATS_BHIST_ROFF = 0x1AC;            // Statistics RGB histogram output register
        private const uint ISP_STATS_YHIST_ROFF = 0x1B0;            // Statistics YCbCr histogram output register
        private const uint ISP_STATS_CCHIST_ROFF = 0x1B4;           // Statistics YCbCr histogram output register
                                                                    
        private const uint ISP_STATS_PIX_PICKER_ADDR_ROFF = 0x1BC;  // Statistics pixel picker select register
        private const uint ISP_STATS_PIX_PICKER_RDATA_ROFF = 0x1C0; // Statistics pixel picker read result register
        private const uint ISP_STATS_QUANT_YHIST_ROFF = 0x1C4;      // Statistics YCbCr quantized 32-bins histogram output register

        // *****************************************************
        // CCM controller register offset constants
        // *****************************************************
        private const uint ISP_CCM_CTRL_ROFF = 0x00;        // CCM Control register (currently hardwired as 0x001)
        private const uint ISP_CCM_STAT_ROFF = 0x04;        // CCM Status register (currently hardwired as 0)
        private const uint ISP_CCM_ERR_ROFF = 0x08;         // CCM Error register (currently hardwired as 0)
        private const uint ISP_CCM_IRQ_ROFF = 0x0C;         // CCM Irq register (currently hardwired as 0)
        private const uint ISP_CCM_VER_ROFF = 0x10;         // CCM Version register
                                                                                                
        private const uint ISP_CCM_SYSDEB0_ROFF = 0x14;     // CCM Debug0 register
        private const uint ISP_CCM_SYSDEB1_ROFF = 0x18;     // CCM Debug1 register
        private const uint ISP_CCM_SYSDEB2_ROFF = 0x1C;     // CCM Debug2 register
                                                            
        private const uint ISP_CCM_K11_ROFF = 0x100;        // CCM color correction coefficient K11
        private const uint ISP_CCM_K12_ROFF = 0x104;        // CCM color correction coefficient K12
        private const uint ISP_CCM_K13_ROFF = 0x108;        // CCM color correction coefficient K13
        private const uint ISP_CCM_K21_ROFF = 0x10C;        // CCM color correction coefficient K21
        private const uint ISP_CCM_K22_ROFF = 0x110;        // CCM color correction coefficient K22
        private const uint ISP_CCM_K23_ROFF = 0x114;        // CCM color correction coefficient K23
        private const uint ISP_CCM_K31_ROFF = 0x118;        // CCM color correction coefficient K31
        private const uint ISP_CCM_K32_ROFF = 0x11C;        // CCM color correction coefficient K32
        private const uint ISP_CCM_K33_ROFF = 0x120;        // CCM color correction coefficient K33
        private const uint ISP_CCM_ROFFSET_ROFF = 0x124;    // CCM output offset value for Red color compensation
        private const uint ISP_CCM_GOFFSET_ROFF = 0x128;    // CCM output offset value for Green color compensation
        private const uint ISP_CCM_BOFFSET_ROFF = 0x12C;    // CCM output offset value for Blue color compensation
        private const uint ISP_CCM_CLIP_ROFF = 0x130;       // CCM output value Clipping centered in 0
        private const uint ISP_CCM_CLAMP_ROFF = 0x134;      // CCM output value Clamp

        // *****************************************************
        // Gamma controller register offset constants
        // *****************************************************
        private const uint ISP_GAMMA_CTRL_ROFF = 0x00;              // Gamma Control register (currently hardwired as 0x1)
        private const uint ISP_GAMMA_STAT_ROFF = 0x04;              // Gamma Status register (currently hardwired as 0x0)
        private const uint ISP_GAMMA_ERR_ROFF = 0x08;               // Gamma Error register (currently hardwired as 0x0)
        private const uint ISP_GAMMA_IRQ_ROFF = 0x0C;               // Gamma Interrupt register (currently hardwired as 0x0)
        private const uint ISP_GAMMA_VER_ROFF = 0x10;               // Gamma version register
                                                                    
        private const uint ISP_GAMMA_SYSDEB0_ROFF = 0x14;           // Gamma debug0 register
        private const uint ISP_GAMMA_SYSDEB1_ROFF = 0x18;           // Gamma debug1 register
        private const uint ISP_GAMMA_SYSDEB2_ROFF = 0x1C;           // Gamma debug2 register
                                                                    
        private const uint ISP_GAMMA_TAB_UPDATE_ROFF = 0x100;       // Gamma LUT table update signal (0:Clear, 1: Map programmed Data)
        private const uint ISP_GAMMA_ADDR_UPDATE_ROFF = 0x104;      // Gamma LUt table address and value to program

        // *****************************************************
        // Enhance controller register offset constants
        // *****************************************************
        private const uint ISP_ENHANCE_CTRL_ROFF = 0x00;            // Enhancement control register (currently hardwired as 0x1)
        private const uint ISP_ENHANCE_STAT_ROFF = 0x04;            // Enhancement status register (currently hardwired as 0x0)
        private const uint ISP_ENHANCE_ERR_ROFF = 0x08;             // Enhancement error register (currently hardwired as 0x0)
        private const uint ISP_ENHANCE_IRQ_ROFF = 0x0C;             // Enhancement interrupt register (currently hardwired as 0x0)
        private const uint ISP_ENHANCE_VER_ROFF = 0x10;             // Enhancement version register
                                                                    
        private const uint ISP_ENHANCE_SYSDEB0_ROFF = 0x14;         // Enhancement debug0 register
        private const uint ISP_ENHANCE_SYSDEB1_ROFF = 0x18;         // Enhancement debug1 register
        private const uint ISP_ENHANCE_SYSDEB2_ROFF = 0x1C;         // Enhancement debug2 register

        private const uint ISP_ENHANCE_NOISE_THR_ROFF = 0x100;      // Enhancement noise threshold
        private const uint ISP_ENHANCE_STRG_ROFF = 0x104;           // Enhancement general strength
        private const uint ISP_ENHANCE_HALLO_SUPP_ROFF = 0x108;     // Enhancement halo suppression strength

        // *****************************************************
        // Motion adaptive noise reduction controller register offset constants
        // *****************************************************
        private const uint ISP_MANR_CTRL_ROFF = 0x00;               // MANR Control register (currently hardwired as 0x1)
        private const uint ISP_MANR_STAT_ROFF = 0x04;               // MANR Status register (currently hardwired as 0x0)
        private const uint ISP_MANR_ERR_ROFF = 0x08;                // MANR Error register (currently hardwired as 0x0)
        private const uint ISP_MANR_IRQ_ROFF = 0x0C;                // MANR Interrupt register (currently hardwired as 0x0)
        private const uint ISP_MANR_VER_ROFF = 0x10;                // MANR version register
                                                                    
        private const uint ISP_MANR_SYSDEB0_ROFF = 0x14;            // MANR debug0 register
        private const uint ISP_MANR_SYSDEB1_ROFF = 0x18;            // MANR debug1 register
        private const uint ISP_MANR_SYSDEB2_ROFF = 0x1C;            // MANR debug2 register

        private const uint ISP_MANR_MTF_WR_ROFF = 0x100;            // MANR Mtf VMA Save
        private const uint ISP_MANR_MTF_ACT_ROFF = 0x104;           // MANR Mtf VMA Active
        private const uint ISP_MANR_FRAME_MOTION_ROFF = 0x108;      // MANR motion level
        private const uint ISP_MANR_FRAME_NOISE_ROFF = 0x10C;       // MANR noise there hold
                                                                    
        // *****************************************************
        // Chroma resampler controller register offset constants
        // *****************************************************
        private const uint ISP_CR_CTRL_ROFF = 0x00;                 // Chroma resampler Control register (currently hardwired as 0x1)
        private const uint ISP_CR_STAT_ROFF = 0x04;                 // Chroma resampler Status register (currently hardwired as 0x0)
        private const uint ISP_CR_ERR_ROFF = 0x08;                  // Chroma resampler Error register (currently hardwired as 0x0)
        private const uint ISP_CR_IRQ_ROFF = 0x0C;                  // Chroma resampler Interrupt register (currently hardwired as 0x0)
        private const uint ISP_CR_VER_ROFF = 0x10;                  // Chroma resampler version register
                                                                    
        private const uint ISP_CR_SYSDEB0_ROFF = 0x14;              // Chroma resampler debug0 register
        private const uint ISP_CR_SYSDEB1_ROFF = 0x18;              // Chroma resampler debug1 register
        private const uint ISP_CR_SYSDEB2_ROFF = 0x1C;              // Chroma resampler debug2 register

        private const uint ISP_CR_ENC_ROFF = 0x28;                  // Chroma resampler Encoding parity configuration register

        private const uint ISP_CR_COEF00_HPHASE0_ROFF = 0x100;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF01_HPHASE0_ROFF = 0x104;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF02_HPHASE0_ROFF = 0x108;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF03_HPHASE0_ROFF = 0x10C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF04_HPHASE0_ROFF = 0x110;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF05_HPHASE0_ROFF = 0x114;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF06_HPHASE0_ROFF = 0x118;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF07_HPHASE0_ROFF = 0x11C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF08_HPHASE0_ROFF = 0x120;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF09_HPHASE0_ROFF = 0x124;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF10_HPHASE0_ROFF = 0x128;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF11_HPHASE0_ROFF = 0x12C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF12_HPHASE0_ROFF = 0x130;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF13_HPHASE0_ROFF = 0x134;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF14_HPHASE0_ROFF = 0x138;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF15_HPHASE0_ROFF = 0x13C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF16_HPHASE0_ROFF = 0x140;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF17_HPHASE0_ROFF = 0x144;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF18_HPHASE0_ROFF = 0x148;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF19_HPHASE0_ROFF = 0x14C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF20_HPHASE0_ROFF = 0x150;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF21_HPHASE0_ROFF = 0x154;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF22_HPHASE0_ROFF = 0x158;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF23_HPHASE0_ROFF = 0x15C;      // Chroma resampler Horizontal FIR coefficients
                                                                    
        private const uint ISP_CR_COEF00_HPHASE1_ROFF = 0x160;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF01_HPHASE1_ROFF = 0x164;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF02_HPHASE1_ROFF = 0x168;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF03_HPHASE1_ROFF = 0x16C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF04_HPHASE1_ROFF = 0x170;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF05_HPHASE1_ROFF = 0x174;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF06_HPHASE1_ROFF = 0x178;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF07_HPHASE1_ROFF = 0x17C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF08_HPHASE1_ROFF = 0x180;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF09_HPHASE1_ROFF = 0x184;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF10_HPHASE1_ROFF = 0x188;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF11_HPHASE1_ROFF = 0x18C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF12_HPHASE1_ROFF = 0x190;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF13_HPHASE1_ROFF = 0x194;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF14_HPHASE1_ROFF = 0x198;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF15_HPHASE1_ROFF = 0x19C;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF16_HPHASE1_ROFF = 0x1A0;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF17_HPHASE1_ROFF = 0x1A4;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF18_HPHASE1_ROFF = 0x1A8;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF19_HPHASE1_ROFF = 0x1AC;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF20_HPHASE1_ROFF = 0x1B0;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF21_HPHASE1_ROFF = 0x1B4;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF22_HPHASE1_ROFF = 0x1B8;      // Chroma resampler Horizontal FIR coefficients
        private const uint ISP_CR_COEF23_HPHASE1_ROFF = 0x1BC;      // Chroma resampler Horizontal FIR coefficients
                                                                    
        private const uint ISP_CR_COEF00_VPHASE0_ROFF = 0x1C0;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF01_VPHASE0_ROFF = 0x1C4;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF02_VPHASE0_ROFF = 0x1C8;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF03_VPHASE0_ROFF = 0x1CC;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF04_VPHASE0_ROFF = 0x1D0;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF05_VPHASE0_ROFF = 0x1D4;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF06_VPHASE0_ROFF = 0x1D8;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF07_VPHASE0_ROFF = 0x1DC;      // Chroma resampler Vertical FIR coefficients
                                                                    
        private const uint ISP_CR_COEF00_VPHASE1_ROFF = 0x1E0;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF01_VPHASE1_ROFF = 0x1E4;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF02_VPHASE1_ROFF = 0x1E8;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF03_VPHASE1_ROFF = 0x1EC;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF04_VPHASE1_ROFF = 0x1F0;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF05_VPHASE1_ROFF = 0x1F4;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF06_VPHASE1_ROFF = 0x1F8;      // Chroma resampler Vertical FIR coefficients
        private const uint ISP_CR_COEF07_VPHASE1_ROFF = 0x1FC;      // Chroma resampler Vertical FIR coefficients

        // *****************************************************
        // RGB to YCbCr controller register offset constants
        // *****************************************************
        private const uint ISP_RGB2YCC_CTRL_ROFF = 0x00;            // RGB_2_YCbCr Control register (currently hardwired as 0x001)
        private const uint ISP_RGB2YCC_STAT_ROFF = 0x04;            // RGB_2_YCbCr Status register (currently hardwired as 0x0)
        private const uint ISP_RGB2YCC_ERR_ROFF = 0x08;             // RGB_2_YCbCr Error register (currently hardwired as 0x0)
        private const uint ISP_RGB2YCC_IRQ_ROFF = 0x0C;             // RGB_2_YCbCr Interrupt register (currently hardwired as 0x0)
        private const uint ISP_RGB2YCC_VER_ROFF = 0x10;             // RGB_2_YCbCr Version register
                                                                    
        private const uint ISP_RGB2YCC_SYSDEB0_ROFF = 0x14;         // RGB_2_YCbCr Debug0 register
        private const uint ISP_RGB2YCC_SYSDEB1_ROFF = 0x18;         // RGB_2_YCbCr Debug1 register
        private const uint ISP_RGB2YCC_SYSDEB2_ROFF = 0x1C;         // RGB_2_YCbCr Debug2 register

        private const uint ISP_RGB2YCC_YMAX_ROFF = 0x100;           // RGB_2_YCbCr Y max output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_YMIN_ROFF = 0x104;           // RGB_2_YCbCr Y min output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_CB_MAX_ROFF = 0x108;         // RGB_2_YCbCr Cb max output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_CB_MIN_ROFF = 0x10C;         // RGB_2_YCbCr Cb min output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_CR_MAX_ROFF = 0x110;         // RGB_2_YCbCr Cr max output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_CR_MIN_ROFF = 0x114;         // RGB_2_YCbCr Cr min output clip (in 10-bit domain)
        private const uint ISP_RGB2YCC_Y_OFF_ROFF = 0x118;          // RGB_2_YCbCr Limit range offset for Y output
        private const uint ISP_RGB2YCC_CB_OFF_ROFF = 0x11C;         // RGB_2_YCbCr Limit range offset for Cb output
        private const uint ISP_RGB2YCC_CR_OFF_ROFF = 0x120;         // RGB_2_YCbCr Limit range offset for Cr output
        private const uint ISP_RGB2YCC_ACOEF_ROFF = 0x124;          // RGB_2_YCbCr Conversion 3x3 coefficient for R input
        private const uint ISP_RGB2YCC_BCOEF_ROFF = 0x128;          // RGB_2_YCbCr Conversion 3x3 coefficient for G input
        private const uint ISP_RGB2YCC_CCOEF_ROFF = 0x12C;          // RGB_2_YCbCr Conversion 3x3 coefficient for B input
        private const uint ISP_RGB2YCC_DCOEF_ROFF = 0x130;          // RGB_2_YCbCr Cb and Cr coefficients for Cb and Cr output

        // *****************************************************
        // YCbCr to RGB controller register offset constants
        // *****************************************************
        private const uint ISP_YCC2RGB_CTRL_ROFF = 0x00;            // YCbCr_2_RGB Control register (currently hardwired as 0x001)
        private const uint ISP_YCC2RGB_STAT_ROFF = 0x04;            // YCbCr_2_RGB Status register (currently hardwired as 0x0)
        private const uint ISP_YCC2RGB_ERR_ROFF = 0x08;             // YCbCr_2_RGB Error register (currently hardwired as 0x0)
        private const uint ISP_YCC2RGB_IRQ_ROFF = 0x0C;             // YCbCr_2_RGB Interrupt register (currently hardwired as 0x0)
        private const uint ISP_YCC2RGB_VER_ROFF = 0x10;             // YCbCr_2_RGB Version register
                                                                    
        private const uint ISP_YCC2RGB_SYSDEB0_ROFF = 0x14;         // YCbCr_2_RGB Debug0 register
        private const uint ISP_YCC2RGB_SYSDEB1_ROFF = 0x18;         // YCbCr_2_RGB Debug1 register
        private const uint ISP_YCC2RGB_SYSDEB2_ROFF = 0x1C;         // YCbCr_2_RGB Debug2 register

        private const uint ISP_YCC2RGB_RGBMAX_ROFF = 0x100;         // YCbCr_2_RGB RGB output clip max (in 10-bit domain)
        private const uint ISP_YCC2RGB_RGBMIN_ROFF = 0x104;         // YCbCr_2_RGB RGB output clip min (in 10-bit domain)
        private const uint ISP_YCC2RGB_R_OFF_ROFF = 0x108;          // YCbCr_2_RGB Limit range offset for R output
        private const uint ISP_YCC2RGB_G_OFF_ROFF = 0x10C;          // YCbCr_2_RGB Limit range offset for G output
        private const uint ISP_YCC2RGB_B_OFF_ROFF = 0x110;          // YCbCr_2_RGB Limit range offset for B output
        private const uint ISP_YCC2RGB_ACOEF_ROFF = 0x124;          // YCbCr_2_RGB 3x3 Conversion matrix Coefficient (First Row)
        private const uint ISP_YCC2RGB_BCOEF_ROFF = 0x128;          // YCbCr_2_RGB 3x3 Conversion matrix Coefficient (Second Row)
        private const uint ISP_YCC2RGB_CCOEF_ROFF = 0x12C;          // YCbCr_2_RGB 3x3 Conversion matrix Coefficient (Third Row)
        private const uint ISP_YCC2RGB_DCOEF_ROFF = 0x130;          // YCbCr_2_RGB Cb and Cr output offsets from input during conversion
        

        // *****************************************************
        // Common ISP Block: ISP_VER_ROFF constant definition
        // *****************************************************                                  
        private const uint ISP_CTRL_SW_ENABLE_MASK = 0x1;
        private const uint ISP_CTRL_REG_UPDATE_MSK = 0x2;
        private const uint ISP_CTRL_BYPASS_MSK = 0x10;
        private const uint ISP_CTRL_TEST_PAT_MSK = 0x20;
        private const uint ISP_CTRL_FRAME_SYNC_RST_MSK = 0x40000000;
        private const uint ISP_CTRL_SW_RST_MSK = 0x80000000;

		private const uint BYPASS_ON  = 0x01;
        private const uint BYPASS_OFF = 0x00;

        // *****************************************************
        // Common ISP Block: ISP_STAT_ROFF constant definition
        // *****************************************************
        private const uint ISP_STAT_PROC_STARTED_MSK = 0x1;
        private const uint ISP_STAT_EOF_MSK = 0x2;
        private const uint ISP_STAT_SLAVE_ERROR_MSK = 0x10000;

        // *****************************************************
        // Common ISP Block: ISP_ERR_ROFF constant definition
        // *****************************************************
        private const uint ISP_ERR_SLAVE_EOL_EARLY_MSK = 0x1;
        private const uint ISP_ERR_SLAVE_EOL_LATE_MSK = 0x2;
        private const uint ISP_ERR_SLAVE_SOF_EARLY_MSK = 0x4;
        private const uint ISP_ERR_SLAVE_SOF_LATE_MSK = 0x8;

        // *****************************************************
        // Common ISP Block: ISP_IRQ_ROFF constant definition
        // *****************************************************
        private const uint ISP_IRQ_EN_ALL_MSK = 0xffffffff;
        private const uint ISP_IRQ_FRAME_START_MSK = 0x1;
        private const uint ISP_IRQ_FRAME_END_MSK = 0x2;
        private const uint ISP_IRQ_SLAVE_ERROR_MSK = 0x10000;

        // *****************************************************
        // Common ISP Block: ISP_VER_ROFF constant definition
        // *****************************************************
        private const uint ISP_VER_REV_NUM_MSK = 0x000000FF;
        private const uint ISP_VER_PATCH_ID_MSK = 0x00000F00;
        private const uint ISP_VER_REV_MSK = 0x0000F000;
        private const uint ISP_VER_MINOR_MSK = 0x000F0000;
        private const uint ISP_VER_MAJOR_MSK = 0x00F00000;

        // *****************************************************
        // CFA Block: ISP_CFA_BAYER_PHASE constant definition
        // *****************************************************	
        private const uint ISP_CFA_BAYER_PHASE_RG_VAL = 0x0;
        private const uint ISP_CFA_BAYER_PHASE_GR_VAL = 0x1;
        private const uint ISP_CFA_BAYER_PHASE_GB_VAL = 0x2;
        private const uint ISP_CFA_BAYER_PHASE_BG_VAL = 0x3;

        // *****************************************
        // STATISTICS Block: CTRL register definition
        // *****************************************
        private const uint ISP_STATS_CTRL_CLR_STATUS_MSK = 0x4;
        private const uint ISP_STATS_CTRL_READOUT_MSK = 0x40;

        // *****************************************
        // STATISTICS Block: IRQ register definition
        // *****************************************
        private const uint ISP_STATS_IRQ_DONE_MSK = 0x10;
        private const uint ISP_STATS_IRQ_RAM_CLEAR_MSK = 0x20;

        // *****************************************
        // STATISTICS Block: Zone Registers definitions
        // *****************************************
        private const uint ISP_STATS_ADDR_VALID_MSK = 0x1;
        private const uint ISP_STATS_DATA_VALID_MSK = 0x1;
        private const uint STATS_ZONE_MIN_SIZE = 2;
        private const uint STATS_ZOOM_FAC_MAX = 3;  // might be different on ANAFOCUS
        private const uint STATS_ZONE_NUM_MAX = 64; // might be different on ANAFOCUS
        private const uint STATS_TIMEOUT_MS = 1000;

        // *****************************************
        // GAMMA Block: Gamma constants definition
        // *****************************************
        private const uint ISP_GAMMA_TAB_UPDATE = 0x1;
        private const uint ISP_GAMMA_TAB_CLEAR = 0x0;

        // *****************************************
        // CHROMA RESAMPLER Block: Constant definition
        // *****************************************
        private const uint ISP_CR_ENCODING_FIELD_PAR = (1<<7);
        private const uint ISP_CR_ENCODING_CHROMA_PAR = (1<<8);
        private const uint ISP_CR_VPHASE_SIZE = 8;  //Numer of coefficients per phase in vertical filter
        private const uint ISP_CR_HPHASE_SIZE = 24; //Numer of coefficients per phase in horizontal filter
                                                    
        private static readonly uint[] ISP_BLOCKS_ENABLED = { ISP_DPC_BASE_ROFF, ISP_CFA_BASE_ROFF, ISP_STATS_BASE_ROFF, ISP_CCM_BASE_ROFF,
                                                      ISP_GAMMA_BASE_ROFF, ISP_RGB2YCC_BASE_ROFF, ISP_ENHCR_BASE_ROFF, ISP_ENHANCE_BASE_ROFF,
                                                      ISP_CR_BASE_ROFF };
        private const uint CTRL_REG_INITIAL_STATE = 0x00;

        //-------------------------------------------------------
        // System Control 
        //-------------------------------------------------------
        private const int DataBandWidth = 10;
        private const double Epsilon = 0.0001;
        private readonly ColorAdaptationMatrices m_colorAdaptationMatrices;
        private bool? m_currentApplyBayerizer;
        private ColorAdaptationMatrix m_currentColorAdaptationMatrix = null!; // initialized in init
        private ContextControl.ColorAdaptationMatrixPreset m_currentColorAdaptationMatrixPreset;
        private double m_currentChromaFactor = -1;
        private double m_currentColorMatrixFullFactor = -1;
        private int m_currentEnhancementNoiseThreshold = -1;
        private Gain m_currentExtraGain;
        private double m_currentGamma = -1;
        private RgbToYccParameters? m_currentRgbToYccParameters;
        private readonly ContextControl.FixedPatternNoiseRemoverFpgaController m_fixedPatternNoiseRemoverFpgaController;

        // *****************************************************
        // Private class fields
        // *****************************************************
        private readonly IFpgaMemoryAccess m_fpgaMemoryAccess;
        private readonly GpioAccess m_gpioAccess;
        private bool m_needToWriteAllRgb2YccRegistersNextTime;
        private readonly object m_setGammaLock = new object();
        private CancellationTokenSource? m_setGammaCancellationTokenSource;
        private Task? m_setGammaTask;

        public ColorProcessorController(IFpgaMemoryAccess fpgaMemoryAccess, GpioAccess gpioAccess,
            ContextControl.FixedPatternNoiseRemoverFpgaController fixedPatternNoiseRemoverFpgaController, ColorAdaptationMatrices colorAdaptationMatrices)
        {
            m_fpgaMemoryAccess = fpgaMemoryAccess;
            m_gpioAccess = gpioAccess;
            m_fixedPatternNoiseRemoverFpgaController = fixedPatternNoiseRemoverFpgaController;
            m_colorAdaptationMatrices = colorAdaptationMatrices;
        }

        /// <summary>
        /// Gets the current extra gain.
        /// </summary>
        /// <seealso cref="ContextControl.SetColorPipelineParameters"/>
        public Gain ExtraGain => m_currentExtraGain;

        public void ApplyColorPipelineParametersToFpga(ContextControl.ColorPipelineParametersExtended colorPipelineParameters, bool synchronous = false)
        {
            SetFpgaColorCorrectionMatrix(colorPipelineParameters);
            SetRgb2YCbCr(colorPipelineParameters.RgbToYccParameters, colorPipelineParameters.ChromaFactor);
            SetFpgaGammaStart(colorPipelineParameters.Gamma, synchronous);
            ApplyEnhancementParametersToFpga(colorPipelineParameters.EnhancementNoiseThreshold);
            ApplyBayerizer(colorPipelineParameters.ApplyDebayer);
        }

        public void GetBlockDebugInfo(uint blockBaseAddress, out uint frameCounter, out uint lineCounter, out uint pixelCounter)
        {
            frameCounter = Read(blockBaseAddress + ISP_DEBUG_0_ROFF);
            lineCounter = Read(blockBaseAddress + ISP_DEBUG_1_ROFF);
            pixelCounter = Read(blockBaseAddress + ISP_DEBUG_2_ROFF);
            Log.LogDebug(
                $"[GetBlockDebugInfo] Block: 0x{blockBaseAddress:X}, frame_cnt: 0x{frameCounter:X}, line_cnt: 0x{lineCounter:X}, pixel_cnt: 0x{pixelCounter:X}");
        }

        public Version GetIspVersion()
        {
            uint rdBack = Read(ISP_VER_ROFF);
            uint rev_major = (rdBack >> 10) & 0x1F;
            uint rev_minor = (rdBack >> 5) & 0x1F;
            uint rev_patch = rdBack & 0x1F;
            Version result = new Version((int)rev_major, (int)rev_minor, (int)rev_patch);
            return result;
        }

        public bool GetResetStatusErrors(uint blockBaseAddress, out uint status, out uint error)
        {
            status = Read(blockBaseAddress + ISP_STAT_ROFF);
            error = Read(blockBaseAddress + ISP_ERR_ROFF);
            Write(blockBaseAddress + ISP_STAT_ROFF, status);
            Write(blockBaseAddress + ISP_ERR_ROFF, error);
            bool hasErrors = ((status & ISP_STAT_SLAVE_ERROR_MSK) != 0) || ((error & (ISP_ERR_SLAVE_EOL_EARLY_MSK | ISP_ERR_SLAVE_EOL_LATE_MSK | ISP_ERR_SLAVE_SOF_EARLY_MSK | ISP_ERR_SLAVE_SOF_LATE_MSK)) != 0);
            Log.LogDebug($"[GetResetStatusErrors] Block: 0x{blockBaseAddress:X}, Status: 0x{status:X}, Errors: 0x{error:X}");
            return hasErrors;
        }

        public void SetAllIspBypass(bool bypass)
        {
            var value = (uint)(ISP_CTRL_SW_ENABLE_MASK | (bypass ? ISP_CTRL_BYPASS_MSK : 0));
            foreach (var blockBaseAddress in ISP_BLOCKS_ENABLED)
                Write(blockBaseAddress + ISP_CTRL_ROFF, value);
        }

        // *****************************************************
        // ColorProcessorController Setting Control
        // *****************************************************
        public void Init()
        {
            // check camera is available
            uint gpioData = m_gpioAccess.Read(GpioAccess.GPIO0);
            if ((gpioData & GpioAccess.GPIO0_LOGIISP_COLOR_EN) == 0x00000000) // if Color processor disabled, it means not use Color sensor
            {
                throw new Exception("GpioAccess.GPIO0_LOGIISP_COLOR_EN must be enabled to access Logiisp Color");
            }

            //--------------------------------------------------------
            // Assert SW_RESET  : all internal resets synchronous to ISP_CLK pixel clock are asserted immediately
            //--------------------------------------------------------
            Write(ISP_CTRL_ROFF, ISP_CTRL_SW_RST_MSK);

            //--------------------------------------------------------
            // De-Assert SW_RESET   : all internal resets synchronous to ISP_CLK pixel clock are de-asserted
            //--------------------------------------------------------
            SleepUtilities.Sleep(1); // other mods wait before releasing reset..
            Write(ISP_CTRL_ROFF, CTRL_REG_INITIAL_STATE);
            SleepUtilities.Sleep(1);

            //--------------------------------------------------------
            // ISP version Read
            //--------------------------------------------------------
            Version ispVersion = this.GetIspVersion();
            Log.LogInformation("[color_processor_init] Color Processor (LogiISP) version: " + ispVersion);

            //--------------------------------------------------------
            // Clear enhancement strength and halo suppression
            //--------------------------------------------------------
            Write(ISP_ENHANCE_BASE_ROFF + ISP_ENHANCE_STRG_ROFF, 0);
            Write(ISP_ENHANCE_BASE_ROFF + ISP_ENHANCE_HALLO_SUPP_ROFF, 0);
            //--------------------------------------------------------
            // Init all Blocks
            //--------------------------------------------------------
            foreach (var blockBaseAddress in ISP_BLOCKS_ENABLED)
                Write(blockBaseAddress + ISP_CTRL_ROFF, ISP_CTRL_SW_ENABLE_MASK);

            foreach (var blockBaseAddress in ISP_BLOCKS_ENABLED)
            {
                GetResetStatusErrors(blockBaseAddress, out _, out _);
                GetBlockDebugInfo(blockBaseAddress, out _, out _, out _);
            }

            RestartClearErrors();

            // This is so that we have a default color matrix ready to be activated (for when some context that
            // should have a color matrix activated, is activated). While it's true that at this point we don't
            // know which color matrix preset to use, custom matrix to use or extra gain to use, we will assume
            // default values and then re-apply a proper color matrix whenever a color matrix parameter changes,
            // so it's all good.
            ApplyColorPipelineParametersToFpga(new ContextControl.ColorPipelineParametersExtended(), synchronous: true);
        }
        // *****************************************************
        // ColorProcessorController Restart and ClearErrors Function
        // *****************************************************
        private void RestartClearErrors()
        {
            // Clear enhancement strength and halo suppression
            Write(ISP_ENHANCE_BASE_ROFF + ISP_ENHANCE_STRG_ROFF, 0);
            Write(ISP_ENHANCE_BASE_ROFF + ISP_ENHANCE_HALLO_SUPP_ROFF, 0);
            // Start Processing
            foreach (var blockBaseAddress in ISP_BLOCKS_ENABLED)
                Write(blockBaseAddress + ISP_CTRL_ROFF, ISP_CTRL_SW_ENABLE_MASK);


            foreach (var blockBaseAddress in ISP_BLOCKS_ENABLED)
            {
                GetResetStatusErrors(blockBaseAddress, out _, out _);
                GetBlockDebugInfo(blockBaseAddress, out _, out _, out _);
            }
        }

        // *****************************************************
        // ColorProcessorController Bayerizer Function
        // *****************************************************
        private void ApplyBayerizer(bool apply)
        {
            if (m_currentApplyBayerizer != null && apply == m_currentApplyBayerizer)
                return;

            m_currentApplyBayerizer = apply;

            var val = (uint)(ISP_CTRL_SW_ENABLE_MASK + (apply ? BYPASS_OFF : ISP_CTRL_BYPASS_MSK));
            Write(ISP_CFA_BASE_ROFF + ISP_CTRL_ROFF, val);
        }

        // *****************************************************
        // ColorProcessorController Enhance Function
        // *****************************************************
        private void ApplyEnhancementParametersToFpga(int enhancementNoiseThreshold)
        {
            if (enhancementNoiseThreshold == m_currentEnhancementNoiseThreshold)
                return;
            m_currentEnhancementNoiseThreshold = enhancementNoiseThreshold;

            BlockRegistersModificationStart(ISP_ENHANCE_BASE_ROFF);
            Write(ISP_ENHANCE_BASE_ROFF + ISP_ENHANCE_NOISE_THR_ROFF, (uint)enhancementNoiseThreshold);
            BlockRegistersModificationFinished(ISP_ENHANCE_BASE_ROFF);
        }
        private void BlockRegistersModificationStart(uint blockBaseAddress)
        {
            Write(blockBaseAddress + ISP_CTRL_ROFF,
                  ISP_CTRL_SW_ENABLE_MASK);
        }

        private void BlockRegistersModificationFinished(uint blockBaseAddress)
        {
            Write(blockBaseAddress + ISP_CTRL_ROFF,
                  ISP_CTRL_SW_ENABLE_MASK | ISP_CTRL_REG_UPDATE_MSK);
        }

        private static uint CoefficientsToUint32(double value)
        {
            var scaledValue = value * 16384.0;
            if (scaledValue >= ((1 << 17) - 1))
                return (1 << 17) - 1;
            if (scaledValue <= -(1 << 17))
                return unchecked((uint)(-(1 << 17)));
            return unchecked((uint)(int)scaledValue);
        }

        private static short PreMultiplierToUint16(double preMultiplierFactor)
        {
            if (preMultiplierFactor < 0 || preMultiplierFactor * 4096 > 0x7FFF)
                throw new Exception("Overflow in pre-multiplier.");
            return (short)Math.Round(preMultiplierFactor * 4096);
        }

        private uint Read(uint address)
        {
            uint result = m_fpgaMemoryAccess.ReadAddress(FpgaMemoryAccess.COLOR_PROCESSOR_CONTROLLER_BASE, address);
            return result;
        }

        private static uint RoffsetTooUint32(double value)
        {
            if (value >= Math.Pow(2, 10) || value < -Math.Pow(2, 10))
                throw new Exception("CCM coefficients value must be between -2^data_width and 2^data_width ");
            return unchecked((uint)(int)value);
        }

        private void SetFpgaColorCorrectionMatrix(ContextControl.ColorPipelineParametersExtended colorPipelineParameters)
        {
            var currentColorMatrix = colorPipelineParameters.ColorMatrix;
            var currentColorMatrixFullFactor = colorPipelineParameters.ColorMatrixFullFactor;
            var extraGain = colorPipelineParameters.ExtraGain;
            if (Math.Abs(extraGain.ScaleFactor - m_currentExtraGain.ScaleFactor) < Epsilon)
            {
                if (currentColorMatrix == ContextControl.ColorAdaptationMatrixPreset.Custom)
                {
                    if (ReferenceEquals(colorPipelineParameters.CustomColorMatrix, m_currentColorAdaptationMatrix))
                        return;
                }
                else
                {
                    if (currentColorMatrix == m_currentColorAdaptationMatrixPreset &&
                        Math.Abs(currentColorMatrixFullFactor - m_currentColorMatrixFullFactor) < Epsilon)
                        return;
                }
            }
            m_currentColorAdaptationMatrixPreset = currentColorMatrix;
            m_currentColorMatrixFullFactor = currentColorMatrixFullFactor;
            m_currentExtraGain = extraGain;
            var colorMatrix = m_colorAdaptationMatrices.FromPreset(colorPipelineParameters.ColorMatrix, colorPipelineParameters.ColorMatrixFullFactor, extraGain, colorPipelineParameters.CustomColorMatrix);
            if (colorMatrix == null)
                return;

            m_currentColorAdaptationMatrix = colorMatrix;

            // Apply color correction matrix
            BlockRegistersModificationStart(ISP_CCM_BASE_ROFF);
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K11_ROFF, CoefficientsToUint32(colorMatrix.M11));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K12_ROFF, CoefficientsToUint32(colorMatrix.M12));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K13_ROFF, CoefficientsToUint32(colorMatrix.M13));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K21_ROFF, CoefficientsToUint32(colorMatrix.M21));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K22_ROFF, CoefficientsToUint32(colorMatrix.M22));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K23_ROFF, CoefficientsToUint32(colorMatrix.M23));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K31_ROFF, CoefficientsToUint32(colorMatrix.M31));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K32_ROFF, CoefficientsToUint32(colorMatrix.M32));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_K33_ROFF, CoefficientsToUint32(colorMatrix.M33));
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_ROFFSET_ROFF, RoffsetTooUint32((int)colorMatrix.O1 >> 2)); //The HW expects only 12 bits
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_GOFFSET_ROFF, RoffsetTooUint32((int)colorMatrix.O2 >> 2)); //The HW expects only 12 bits
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_BOFFSET_ROFF, RoffsetTooUint32((int)colorMatrix.O3 >> 2)); //The HW expects only 12 bits
            Write(ISP_CCM_BASE_ROFF + ISP_CCM_CLIP_ROFF, 0x3FF); // removed the Clip, because it removes highlights
            BlockRegistersModificationFinished(ISP_CCM_BASE_ROFF);

            var pre1 = PreMultiplierToUint16(colorMatrix.P1);
            var pre2 = PreMultiplierToUint16(colorMatrix.P2);
            var pre3 = PreMultiplierToUint16(colorMatrix.P3);
            m_fixedPatternNoiseRemoverFpgaController.SetGain(0, pre2, pre1, pre2, pre3);
        }

        private void SetRgb2YCbCr(RgbToYccParameters parameters, double chromaFactor)
        {
            var reWriteSomeRegisters = ReferenceEquals(parameters, m_currentRgbToYccParameters);
            if (reWriteSomeRegisters && (Math.Abs(chromaFactor - m_currentChromaFactor) < Epsilon))
                return;
            m_currentRgbToYccParameters = parameters;
            m_currentChromaFactor = chromaFactor;

            // Apply chromatics and offsets
            BlockRegistersModificationStart(ISP_RGB2YCC_BASE_ROFF);
            if (!reWriteSomeRegisters)
            {
                // Full rewrite.
                WriteRgbToYccAllRegisters(parameters, chromaFactor);
                m_needToWriteAllRgb2YccRegistersNextTime = true;
            }
            else if (m_needToWriteAllRgb2YccRegistersNextTime)
            {
                WriteRgbToYccAllRegisters(parameters, chromaFactor);
                m_needToWriteAllRgb2YccRegistersNextTime = false;
            }
            else
            {
                // Just the registers that depends on chromaFactor.
                WriteRgbToYccRegistersThatAreAffectedByChromaFactor(parameters, chromaFactor);
            }
            BlockRegistersModificationFinished(ISP_RGB2YCC_BASE_ROFF);
        }

        private void WriteRgbToYccAllRegisters(RgbToYccParameters parameters, double chromaFactor)
        {
            WriteRgbToYccRegistersThatAreAffectedByChromaFactor(parameters, chromaFactor);
            // Full rewrite
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_ACOEF_ROFF, (uint)(parameters.RedLuma * 65536));
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_BCOEF_ROFF, (uint)(parameters.BlueLuma * 65536));
            var clamp = (uint)(parameters.Clamp << 2);
            var clip = (uint)(parameters.Clip << 2);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_YMAX_ROFF, clip);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CB_MAX_ROFF, clip);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CR_MAX_ROFF, clip);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_YMIN_ROFF, clamp);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CR_MIN_ROFF, clamp);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CB_MIN_ROFF, clamp);
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_Y_OFF_ROFF, (uint)(parameters.YOffset << 2));
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CB_OFF_ROFF, (uint)(parameters.CbCrOffset << 2));
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CR_OFF_ROFF, (uint)(parameters.CbCrOffset << 2));
        }

        private void WriteRgbToYccRegistersThatAreAffectedByChromaFactor(RgbToYccParameters parameters, double chromaFactor)
        {
            double redChromaFactor = parameters.RedChromaFactor;
            double blueChromaFactor = parameters.BlueChromaFactor;
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_CCOEF_ROFF, (uint)(redChromaFactor * chromaFactor * 65536));
            Write(ISP_RGB2YCC_BASE_ROFF + ISP_RGB2YCC_DCOEF_ROFF, (uint)(blueChromaFactor * chromaFactor * 65536));
        }

        private void Write(uint address, uint value)
        {
            m_fpgaMemoryAccess.WriteAddress(FpgaMemoryAccess.COLOR_PROCESSOR_CONTROLLER_BASE, address, value);
        }

        private void SetFpgaGammaStart(double desiredGamma, bool synchronous)
        {
            lock (m_setGammaLock)
            {
                if (!(Math.Abs(m_currentGamma - desiredGamma) > Epsilon))
                    return;
                m_currentGamma = desiredGamma;

                // Cancel any previous task before starting a new one.
                if (m_setGammaTask != null)
                {
                    m_setGammaCancellationTokenSource!.Cancel();
                    try
                    {
                        m_setGammaTask.Wait();
                    }
                    catch (TaskCanceledException)
                    {
                        //ignore
                    }
                    catch (AggregateException ex)
                    {
                        if (ex.InnerException is not TaskCanceledException)
                            // otherwise, we can ignore because the task is expected to be canceled.
                            Log.LogError($"Error from waiting on setGammaTask: {ex.Message}", ex);
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"Error from waiting on setGammaTask: {ex.Message}", ex);
                    }
                    finally
                    {
                        var setGammaTask = m_setGammaTask;
                        var setGammaCancellationTokenSource = m_setGammaCancellationTokenSource;
                        m_setGammaTask = null;
                        m_setGammaCancellationTokenSource = null;
                        setGammaTask.Dispose();
                        setGammaCancellationTokenSource.Dispose();
                    }
                }

                if (synchronous)
                {
                    SetFpgaGamma(desiredGamma, CancellationToken.None);
                }
                else
                {
                    // Start
                    m_setGammaCancellationTokenSource = new CancellationTokenSource();
                    CancellationToken cancellationToken = m_setGammaCancellationTokenSource.Token;
                    m_setGammaTask = Task.Factory.StartNew(() => { SetFpgaGamma(desiredGamma, cancellationToken); },
                        cancellationToken);
                }
            }
        }

        private void SetFpgaGamma(double desiredGamma, CancellationToken cancellationToken)
        {
            var lut = desiredGamma <= 0
                ? OutputLutConfiguration.RgbToSRgb(DataBandWidth).Lut
                : OutputLutConfiguration.FromGamma(desiredGamma, DataBandWidth).Lut;
            if (lut.Length != (1 << DataBandWidth))
                throw new Exception("Gamma lut should have  2^bandwidth elements");
            BlockRegistersModificationStart(ISP_GAMMA_BASE_ROFF);
            for (uint g = 0; g < (1 << DataBandWidth); g++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                //writing address and data simultaneously 
                Write(ISP_GAMMA_BASE_ROFF + ISP_GAMMA_ADDR_UPDATE_ROFF, (g << 16) + lut[(int)g]);
            }

            Write(ISP_GAMMA_BASE_ROFF + ISP_GAMMA_TAB_UPDATE_ROFF, ISP_GAMMA_TAB_UPDATE);
            BlockRegistersModificationFinished(ISP_GAMMA_BASE_ROFF);
        }
    }
}
