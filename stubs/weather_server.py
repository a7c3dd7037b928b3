#!/usr/bin/env python3
"""Stand-in for the Open-Meteo geocoding and forecast services, which these machines can't reach.

It answers the two requests WeatherSync makes, /v1/search?name=... and
/v1/forecast?latitude=...&longitude=...&current=..., from weather_places.json beside it: a
handful of places with their current conditions, which a tester can edit while it runs (wind
speed in m/s, the unit WeatherSync asks for; wind direction in degrees the wind comes from).
is_day is worked out from the sun's height at that place at this moment.

    python3 stubs/weather_server.py [port]        (default 8766, on 127.0.0.1)

and start the program with DESKTOP_RAIN_WEATHER_SERVER=http://127.0.0.1:8766/
"""
import json
import math
import os
import sys
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PLACES = os.path.join(os.path.dirname(os.path.abspath(__file__)), "weather_places.json")


def places():
    with open(PLACES, encoding="utf-8") as f:
        return json.load(f)


def sun_is_up(lat, lon, now):
    """True when the sun stands above the horizon at lat/lon (degrees) at the UTC time now."""
    day = now.timetuple().tm_yday
    hours = now.hour + now.minute / 60 + now.second / 3600
    # The sun's declination over the year, and the hour angle from local solar time.
    declination = math.radians(-23.44) * math.cos(2 * math.pi / 365 * (day + 10))
    hour_angle = math.radians(15 * (hours + lon / 15 - 12))
    phi = math.radians(lat)
    height = math.sin(phi) * math.sin(declination) + math.cos(phi) * math.cos(declination) * math.cos(hour_angle)
    return height > 0


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def refuse(self, reason):
        self.answer(400, {"error": True, "reason": reason})

    def do_GET(self):
        url = urlparse(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path == "/v1/search":
            self.search(query)
        elif url.path == "/v1/forecast":
            self.forecast(query)
        else:
            self.answer(404, {"error": True, "reason": "Not found"})

    def search(self, query):
        name = query.get("name", "").strip().lower()
        if not name:
            return self.refuse("Parameter 'name' is required")
        count = int(query.get("count", "10"))
        hits = [p for p in places() if p["name"].lower().startswith(name)][:count]
        body = {"generationtime_ms": 0.1}
        if hits:
            body["results"] = [{"id": i + 1, "name": p["name"], "latitude": p["latitude"],
                                "longitude": p["longitude"], "country": p["country"]} for i, p in enumerate(hits)]
        self.answer(200, body)

    def forecast(self, query):
        try:
            lat, lon = float(query["latitude"]), float(query["longitude"])
            fields = [f for f in query["current"].split(",") if f]
        except (KeyError, ValueError):
            return self.refuse("Parameters 'latitude', 'longitude' and 'current' are required")
        # The client rounds the coordinates to four decimals, so the nearest place within a
        # hundredth of a degree is the one it found.
        near = [p for p in places() if abs(p["latitude"] - lat) < 0.01 and abs(p["longitude"] - lon) < 0.01]
        if not near:
            return self.refuse("No conditions for this location")
        place = near[0]
        now = datetime.now(timezone.utc)
        current = {"time": now.strftime("%Y-%m-%dT%H:%M"), "interval": 900}
        for field in fields:
            if field == "is_day":
                current[field] = 1 if sun_is_up(lat, lon, now) else 0
            elif field in place:
                current[field] = place[field]
            else:
                return self.refuse(f"Unknown variable '{field}'")
        self.answer(200, {"latitude": lat, "longitude": lon, "current": current})

    def log_message(self, fmt, *args):
        print("weather-server:", fmt % args, flush=True)


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 8766
    ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
