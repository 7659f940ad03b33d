/*
 * Stores the measurements of one defect and does no computation itself: each property reads or
 * writes its own backing field directly. Nothing keeps related fields in step with one another, so
 * NumPixels, Area, AspectRatio and the centres must be set by the caller alongside PixelList,
 * Width and Height. The seven-argument constructor fills the location, pixel count, radius, value,
 * tristimulus, pen and label. Every other field keeps its default until it is assigned: zero for
 * numbers and shapes, null for Unit.
 */
using System.Collections.Generic;
using System.Drawing;


namespace ZalmeLix
{
/// <summary>
/// Class describing a single defect.
/// </summary>
public class Defect
{   
    /// <summary>
    /// Members take implicit values in declaration order, from Undefined = 0 to BrightMura = 16.
    /// Inserting or reordering members shifts every later number, which breaks any code that stores
    /// or exchanges these as integers.
    /// </summary>
    public enum DefectTypes //0-based in C
    {
        // pixel level
        Undefined,   // defect type undefined
        DarkDot,     // dark pixel surrounded by bright pixel(s)
        BrightDot,   // bright pixel surrounded by dark pixel(s)

        // blob level
        DarkSpot,    // large dark blob        
        BrightSpot,  // large bright blob
        DarkScratch,
        BrightScratch,

        // line level
        DarkVertBlock,
        BrightVertBlock,
        DarkHorizBlock,
        BrightHorizBlock,

        DarkVertLine,
        BrightVertLine,
        DarkHorizLine,
        BrightHorizLine,

        // global level
        DarkMura,    // dark smudge covering large area
        BrightMura   // bright smudge covering large area
    }   // end of enum

    /// <summary>
    /// List of pixels that make up the defect
    /// </summary>
    private List<Point> mPixelList = new List<Point>();

    /// <summary>
    /// Bounding box of defect
    /// </summary>
    private Rectangle mBoundingBox;

    /// <summary>
    /// Location of defect.
    /// </summary>
    private PointF mLocation;

    /// <summary>
    /// Defect type
    /// </summary>
    private DefectTypes mDefectType;

    /// <summary>
    /// Defect number
    /// </summary>
    private int mDefectNo;

    /// <summary>
    /// Number of pixels forming the defect
    /// </summary>
    private int mNumPixels;

    /// <summary>
    /// Radius of defect.  Used when defect is of circular shape
    /// </summary>
    private float mRadius;

    /// <summary>
    /// Defect width
    /// </summary>
    private float mWidth;

    /// <summary>
    /// Defect height
    /// </summary>
    private float mHeight;

    /// <summary>
    /// Area of defect
    /// </summary>
    private float mArea;

    /// <summary>
    /// Aspect ratio = height/width
    /// </summary>
    private float mAspectRatio;

    /// <summary>
    /// Defect value (intensity level)
    /// </summary>
    private float mValue;

    /// <summary>
    /// Average value of defect
    /// </summary>
    private float mAvgValue;

    /// <summary>
    /// Maximum value of defect
    /// </summary>
    private float mMaxValue;

    /// <summary>
    /// Contrast of defect to the background
    /// </summary>
    private float mContrast;

    /// <summary>
    /// Contrast of defect to the local background
    /// </summary>
    private float mLocalContrast;


    /// <summary>
    /// Center of Mass
    /// </summary>
    private PointF mCentroid;

    /// <summary>
    /// Geometric center
    /// </summary>
    private PointF mGeometricCenter;

    /// <summary>
    /// Unit of dimension
    /// </summary>
    private string mUnit;

    /// <summary>
    /// Tristimulus of defect
    /// </summary>
    private TristimType mTristimulus;

    /// <summary>
    /// Pen to draw defect
    /// </summary>
    private Pen mPenColor;

    /// <summary>
    /// Defect label
    /// </summary>
    private string mLabel;

    /// <summary>
    /// Default constructor
    /// </summary>
    public Defect() {}

    /// <summary>
    /// Defect constructor
    /// </summary>
    /// <param name="Location"></param>
    /// <param name="NumPixels"></param>
    /// <param name="Radius"></param>
    /// <param name="Value"></param>
    /// <param name="Tristimulus"></param>
    /// <param name="PenColor"></param>
    /// <param name="Label"></param>
    public Defect(PointF Location, int NumPixels, float Radius, float Value, TristimType Tristimulus, Pen PenColor, string Label) 
    {
        // The remaining fields stay at their defaults: BoundingBox is empty, Width, Height, Area
        // and the contrasts are 0, and Unit is null.
        mLocation = Location;
        mNumPixels = NumPixels;
        mRadius = Radius;
        mValue = Value;
        mTristimulus = Tristimulus;
        mPenColor = PenColor;
        mLabel = Label;
        // Undefined is also the enum's zero value, so the parameterless constructor gives the same
        // type. The real type has to be assigned later through DefectType.
        mDefectType = DefectTypes.Undefined;	
    }

    /// <summary>
    /// Get or set pixel list 
    /// </summary>
    public List<Point> PixelList
    {
        // The getter hands out the stored list itself, so points added by a caller go straight
        // into this defect. It starts as an empty list, but the setter accepts null, and then this
        // getter returns null.
        get {return mPixelList;}
        set {mPixelList = value;}
    }

    /// <summary>
    /// Get or set bounding box of defect
    /// </summary>
    public Rectangle BoundingBox
    {
        // Rectangle is a struct, so the getter returns a copy. To change the box, assign a whole
        // new Rectangle.
        get { return mBoundingBox; }
        set { mBoundingBox = value; }
    }


    // defect number property
    public int DefectNo
    {
        get { return mDefectNo; }
        set { mDefectNo = value; }
    }

    // defect type property
    public DefectTypes DefectType
    {
        get {return mDefectType;}
        set {mDefectType = value;}
    }   

    // location property
    public PointF Location
    {
        get {return mLocation;}
        set {mLocation = value;}
    }

    // number of pixels property
    public int NumPixels
    {
        // This count is stored separately from PixelList. Adding points to the list does not
        // update it.
        get {return mNumPixels;}
        set {mNumPixels = value;}
    }

    // radius property
    public float Radius
    {
        // Stored as given; nothing here checks it against Width or Height.
        get {return mRadius;}
        set {mRadius = value;}
    }

    // width property
    public float Width
    {
        get {return mWidth;}
        set {mWidth = value;}
    }

    // height property
    public float Height
    {
        get {return mHeight;}
        set {mHeight = value;}
    }

    // area property
    public float Area
    {
        // Not derived from Width and Height or from the pixel count; it holds whatever the caller
        // assigned.
        get {return mArea;}
        set {mArea = value;}
    }

    // AspectRatio property, h/w
    public float AspectRatio
    { 
        // Not computed here. Per the field's note it is height over width, so Height 10 and Width
        // 4 should be stored as 2.5. It stays 0 unless it is set.
        get {return mAspectRatio;}
        set {mAspectRatio = value;}
    }

    // value property
    public float Value
    {
        get {return mValue;}
        set {mValue = value;}
    }   

    // AvgValue property
    public float AvgValue
    {
        get {return mAvgValue;}
        set {mAvgValue = value;}
    }

    // MaxValue property
    public float MaxValue
    {
        get {return mMaxValue;}
        set {mMaxValue = value;}
    }

    // Contrast property
    public float Contrast
    {
        get {return mContrast;}
        set {mContrast = value;}
    }

    // Local contrast Property
    public float LocalContrast
    {
        get {return mLocalContrast;}
        set {mLocalContrast = value;}
    }

    // PointF Coordinates
    public PointF Centroid
    {
        // Centroid and GeometricCenter are separate from Location and start at (0,0) until they
        // are assigned.
        get {return mCentroid;}
        set {mCentroid = value;}
    }

    // PointF Coordinates
    public PointF GeometricCenter
    {
        get {return mGeometricCenter;}
        set {mGeometricCenter = value;}
    }

    // unit property
    public string Unit
    {
        // Null unless the caller sets it, including after either constructor.
        get {return mUnit;}
        set {mUnit = value;}
    }

    // Tristimulus property
    public TristimType Tristimulus
    {
        // Holds the reference passed in, as given.
        get { return mTristimulus; }
        set { mTristimulus = value; }
    }

    // Pen property
    public Pen PenColor
    {
        // Only a reference to the caller's Pen is kept. This class never creates or disposes it,
        // so whoever supplied the pen must keep it alive while the defect is drawn.
        get {return mPenColor;}
        set {mPenColor = value;}
    }

    // label property
    public string Label
    {
        // Null after the parameterless constructor until a label is assigned.
        get {return mLabel;}
        set {mLabel = value;}
    }
}   // end of class
    
}   // end of namespace
