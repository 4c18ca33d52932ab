using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using IxsaRa.Database;

/// <summary>
/// Feeds streamed intensities into the object's material as per-control-point arrays and shows the
/// value nearest Indicator through its alpha.
/// </summary>
public class IntensityScript : MonoBehaviour
{
    // control point
    public GameObject[] control_point_gameobjects;
    public int[] control_point_weight_per_interval;
    private int[] _control_point_per_interval;
    public Vector4[] _control_points;
    public int _indicator_sample_count = 3;
    private int _indicator_index = -1;
    private float _min_indicator_distance = float.MaxValue;

    public List<float> _intensities_buffer; // a buffer that stores the normalized intensity values received from the data stream.
    private bool _initial_setup = true;

    private Material _mat;
    public GameObject Indicator;

    private WebSocketConnection _connection;
    private float _min_intensity;
    private float _max_intensity;
    private int _sample_count;

    private void Awake()
    {
        _connection = GetComponent<WebSocketConnection>();
        if (_connection == null)
        {
            _connection = gameObject.AddComponent<WebSocketConnection>();
        }
        _connection.serverAddress = "wss://data-stream.example/.well-known/bx-websockets/com.example.sensorfeed:industrial-socket/data?interval=1000&segments=21";
        _connection.OnMessage += OnMessage;
        _connection.Connect();
    }

    private void OnMessage(byte[] bytes)
    {
        string s = Encoding.UTF8.GetString(bytes);
        // split the s by comma into an array
        string[] strs = s.Split(',');

        // Clear the existing buffer and create a new list
        _intensities_buffer?.Clear();
        _intensities_buffer = new List<float>();// this is reinitialized because the size of the list might change.
        float newMin = float.MaxValue; 
        float newMax = float.MinValue;
        // The range comes from the previous message's min and max. The first message uses its own
        // min and max.
        float range = _max_intensity - _min_intensity;
        foreach (string str in strs)
        {
            // convert the string to a float
            float num = float.Parse(str, CultureInfo.InvariantCulture);
            if (num < newMin)
            {
                newMin = num;
            }
            if (num > newMax)
            {
                newMax = num;
            }
            _intensities_buffer.Add(num);
        }
        float offset = _initial_setup ? newMin : _min_intensity;
        if (_initial_setup)
        {
            range = newMax - newMin;
        }
        for (int i = 0; i < _intensities_buffer.Count; i++)
        {
            float normalizedValue = range > 0f ? (_intensities_buffer[i] - offset) / range : 0f;
            _intensities_buffer[i] = normalizedValue;
        }
        // On the first message the bounds become that message's min and max. After that, each
        // bound is averaged with the new value, so the bounds are a running blend.
        _min_intensity += newMin;
        _max_intensity += newMax;
        if (!_initial_setup)
        {
            _min_intensity *= 0.5f;
            _max_intensity *= 0.5f;
        }
        Setup();
    }

    private void OnDestroy()
    {
        this._connection.OnMessage -= OnMessage;
    }
    // Start is called before the first frame update
    void Start()
    {
        _mat = gameObject.GetComponent<Renderer>().material;
    }

    // Update is called once per frame
    void Update()
    {
        
        float dy = Mathf.Sin(Time.time)* Time.deltaTime * 0.25f;
        Indicator.transform.Translate(0, dy, 0);
        // SET Emission
        _mat.SetFloat("emission", Mathf.Sin(Time.time) * 0.1f);
    }

    /// <summary>
    /// The first call, and any call whose sample count differs from the previous one, lays out
    /// control points from the weights and object positions. Every call
    /// duplicates one intensity at each interval boundary, so the buffer length matches the point
    /// count.
    /// </summary>
    private void Setup()
    {
        int totalCount = 0;
        float control_points_per_index = 0;
        if (!_initial_setup && _intensities_buffer.Count != _sample_count)
        {
            _initial_setup = true;
            _min_indicator_distance = float.MaxValue;
        }
        _sample_count = _intensities_buffer.Count;

        //calculate number of control points per interval and sum.
        if (_initial_setup)
        {
            int sum = 0;
            for (int i = 0; i < this.control_point_weight_per_interval.Length; i++)
            {
                sum += this.control_point_weight_per_interval[i];
            }

            control_points_per_index = (float)this._intensities_buffer.Count / (float)(sum);
            _control_point_per_interval = new int[control_point_weight_per_interval.Length];
        }

        // calculate proper intensity values for stretched intervals
        int error_solving_index = 0;
        for (int i = 0; i < control_point_weight_per_interval.Length-1; i++)
        {
            if (_initial_setup)
            {
                _control_point_per_interval[i] = Mathf.RoundToInt(
                control_points_per_index * control_point_weight_per_interval[i]) + 1;
                totalCount += _control_point_per_interval[i];
            }
            error_solving_index += _control_point_per_interval[i];
            // Repeats the last sample of each interval as the first of the next, so adjacent
            // intervals share an endpoint value.
            _intensities_buffer.Insert(error_solving_index, _intensities_buffer[error_solving_index - 1]);
        }

        if (_initial_setup)
        {
            // The last interval takes the remainder, so rounding never changes the total count.
            _control_point_per_interval[_control_point_per_interval.Length - 1] = (this._intensities_buffer.Count - totalCount);
            totalCount = _intensities_buffer.Count;
            this._control_points = new Vector4[totalCount];
            int k = 0;
            for (int i = 0; i < control_point_gameobjects.Length - 1; i++)
            {
                Vector3 segmentVector = (control_point_gameobjects[i + 1].transform.position - control_point_gameobjects[i].transform.position);
                // Dividing by count-1 places the first and last points exactly on the two objects.
                // An interval with a count of 1 divides by zero here.
                segmentVector /= (float)(this._control_point_per_interval[i] - 1);
                for (int j = 0; j < this._control_point_per_interval[i]; j++)
                {
                    this._control_points[k] = control_point_gameobjects[i].transform.position + j * segmentVector;

                    // calculate the control point at which the indicator should show relevant intensity.
                    float distance = Vector3.Distance(this._control_points[k], Indicator.transform.position);
                    if (distance < this._min_indicator_distance)
                    {
                        this._min_indicator_distance = distance;
                        this._indicator_index = k;
                    }
                    ++k;
                }
            }

            // SET Control Points and NumberOfControlPoints
            _mat.SetVectorArray("control_points", this._control_points);
            _mat.SetInt("numberOfControlPoints", this._control_points.Length);
        }

        // Set Sample for indicator
        Material indicator_mat = Indicator.GetComponent<Renderer>().material;
        Color indicator_color = indicator_mat.color;
        // _indicator_index is set only on layout passes, as the point closest to Indicator at
        // that moment.
        indicator_color.a = this._intensities_buffer[_indicator_index];
        indicator_mat.SetColor("_Color", indicator_color);
        // SET Intensities

        this._mat.SetFloatArray("intensities", this._intensities_buffer);
        this._initial_setup = false;
    }
}
